using System;
using System.IO;
using System.Reflection;
using Lorrovan.ViewModels;

namespace Lorrovan.Tests
{
    internal static class TestClock
    {
        /// <summary>Starts the program's clock as App.OnStartup does when no time server answers, on a
        /// machine with no earlier sync: a checkpoint left by an earlier run would count as clock drift.</summary>
        internal static void Start()
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            File.Delete(Path.Combine(data, "time_offset.dat"));
            File.Delete(Path.Combine(data, "time_checkpoint.dat"));
            typeof(PreciseClockService).GetMethod("HandleFallbackMode", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(PreciseClockService.Instance, null);
        }
    }
}
