// Stand-in for AutoUpdater.NET (not served here). A plain stand-in: Start reports through
// CheckForUpdateEvent that no update could be checked (no update server is reachable), and
// DownloadUpdate downloads nothing.
using System;

namespace AutoUpdaterDotNET
{
    public enum Mode { Normal, Forced, ForcedDownload }

    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }
        public Version CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        public Exception Error { get; set; }
    }

    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);
        public delegate void ApplicationExitEventHandler();

        public static bool RunUpdateAsAdmin { get; set; }
        public static bool Mandatory { get; set; }
        public static Mode UpdateMode { get; set; }
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;
        public static event ApplicationExitEventHandler ApplicationExitEvent;

        public static void Start(string appCast)
        {
            CheckForUpdateEvent?.Invoke(new UpdateInfoEventArgs
            {
                InstalledVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version,
                Error = new System.Net.WebException("The update server " + appCast + " is not reachable.")
            });
        }

        public static bool DownloadUpdate(UpdateInfoEventArgs args) => false;
    }
}
