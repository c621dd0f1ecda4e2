using System;
using Lorrovan.ViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    /// <summary>
    /// Home page side: the auto light-off rule. The home page view model and its table cards hold
    /// WPF brushes, so the serial frame handling and the start/pause/transfer/stop code that
    /// writes the game state cannot be loaded under Mono; Mono's SerialPort cannot open a pty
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
    }
}
