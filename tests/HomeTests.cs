using System;
using Lorrovan.ViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    /// <summary>
    /// Home page side: the auto light-off rule. The home page view model and its table cards hold
    /// WPF brushes, so the start/pause/transfer/stop code that writes the game state cannot
    /// run under Mono (only the frame's table-id parsing does); Mono's SerialPort cannot open a pty
    /// (it sets DTR), so the sender has no board to write to here.
    /// </summary>
    public class HomeTests
    {
        /// <summary>
        /// A timed game of N minutes switches the light off one minute early, and stopping the
        /// game removes its countdown.
        /// </summary>
        [Fact]
        public void AutoLightOff_EndsOneMinuteEarly_AndStops()
        {
            var manager = AutoLightOffManager.Instance;
            manager.StartTimer(97, 30, null);
            try
            {
                Assert.True(manager.IsTimerRunning(97));
                var remaining = manager.GetRemainingTime(97).Value;
                Assert.InRange(remaining.TotalMinutes, 28.9, 29.0);
            }
            finally
            {
                manager.StopTimer(97);
            }
            Assert.False(manager.IsTimerRunning(97));
            Assert.Null(manager.GetRemainingTime(97));
        }
        /// <summary>
        /// Serial frames from a light board (*NNS#, *NNP#, *NNC#) name the table by the one or two
        /// digits after '*'. The page is taken without its constructor (its brushes are WPF);
        /// ExtractTableId names no WPF type.
        /// </summary>
        [Fact]
        public void SerialFrame_TableIdIsTheDigitsAfterTheStar()
        {
            var page = (HomePageMVVM2025)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HomePageMVVM2025));
            Assert.Equal(7, page.ExtractTableId("*07P#"));
            Assert.Equal(3, page.ExtractTableId("* 3S#"));
            Assert.Equal(12, page.ExtractTableId("*123C#"));
            Assert.Equal(0, page.ExtractTableId("GETALL"));
        }
    }
}
