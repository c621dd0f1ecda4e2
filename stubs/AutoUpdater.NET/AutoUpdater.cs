// Stand-in for AutoUpdater.NET (not served): the members the program touches. The update feed
// is on the vendor server, so Start checks nothing and no update is ever offered.
using System;

namespace AutoUpdaterDotNET
{
    public enum Mode { Normal, Forced, ForcedDownload }

    public class UpdateInfoEventArgs : EventArgs
    {
        public Exception Error { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public string InstalledVersion { get; set; }
    }

    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public static class AutoUpdater
    {
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;
        public static bool RunUpdateAsAdmin { get; set; }
        public static bool Mandatory { get; set; }
        public static Mode UpdateMode { get; set; }
        public static event Action ApplicationExitEvent;

        public static void Start(string appCast) { }

        public static bool DownloadUpdate(UpdateInfoEventArgs args) => false;
    }
}
