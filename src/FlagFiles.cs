using System.IO;

namespace HRUpdater
{
    /// <summary>
    /// Flags are enabled by the presence of marker files in the launch folder. Each property checks
    /// the disk on every read, so adding or removing a file takes effect without restarting.
    /// </summary>
    public class FlagFiles
    {
        public string LaunchPath { get; private set; }

        public bool IgnoreDriverUninstallMode
        {
            get
            {
                return File.Exists(Path.Combine(LaunchPath, "IgnoreDriverUninstall.txt"));
            }
        }

        public bool DebugMode
        {
            get
            {
                bool debugMode = File.Exists(Path.Combine(LaunchPath, "Debug.txt"));
                return debugMode;
            }
        }

        public FlagFiles(string launchPath)
        {
            LaunchPath = launchPath;
        }
    }
}
