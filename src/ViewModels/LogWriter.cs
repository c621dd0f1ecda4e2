using System;
using System.IO;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Appends a dated line to log.txt beside the program; a failure to write is ignored.
    /// </summary>
    public static class LogWriter
    {
        public static void LogWrite(string logMessage)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logMessage}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
