using System;
using System.Diagnostics;
using System.IO;

namespace HRUpdater
{
    /// <summary>
    /// Device management through Windows: removing a published driver package with pnputil and
    /// asking Plug and Play to re-enumerate the devices.
    /// </summary>
    internal class Devcon
    {
        /// <summary>
        /// Deletes the published package (oemN.inf) that infPath names and returns pnputil's
        /// output, or "" when pnputil cannot be started.
        /// </summary>
        public string UninstallDriver(string infPath)
        {
            ProcessStartInfo info = new ProcessStartInfo("pnputil.exe", "-f -d " + Path.GetFileName(infPath));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            try
            {
                using (Process p = Process.Start(info))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Log.Print("pnputil exit code: " + p.ExitCode);
                    return output;
                }
            }
            catch (Exception ex)
            {
                Log.Print("pnputil could not be started: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Asks Windows to re-enumerate the device tree from its root, so that a port that has
        /// just appeared can be opened. Failures are only logged.
        /// </summary>
        public void Rescan()
        {
            try
            {
                uint root;
                int ret = NativeMethods.CM_Locate_DevNode(out root, null, 0);
                if (ret == 0)
                {
                    ret = NativeMethods.CM_Reenumerate_DevNode(root, 0);
                }
                Log.Print("Device rescan: " + ret);
            }
            catch (Exception ex)
            {
                Log.Print("Device rescan unavailable: " + ex.Message);
            }
        }
    }
}
