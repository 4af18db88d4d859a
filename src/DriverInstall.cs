/*
 * Installs two USB driver packages, a CDC serial driver and an STtube driver, and reports progress
 * and errors through callbacks the caller supplies. InstallAllDrivers handles each package in
 * turn. It first looks under a device class registry key for an existing device entry whose inf
 * file is still in the Windows inf folder, and it calls InstallDriver only when no such entry is
 * found. Before the STtube step it can remove an installed package that matches the bundled STtube
 * inf. InstallDriver tries pnputil first, then DriverPackagePreinstall, loading difxapi through
 * the unpacker if needed, and then rundll32 InstallHinfSection, moving on only when the previous
 * way throws or gives no clear answer. File-system redirection stays disabled across both installs
 * and is reverted at the end.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;

namespace HRUpdater
{
    /// <summary>
    /// Holds no fields, so each call works only from its arguments plus the registry, the
    /// environment and the file system.
    /// </summary>
    internal class DriverInstall
    {
        #region Driver code
        /// <summary>
        /// Returns true only when both drivers end up installed, whether they were found already
        /// present or installed now. A failure of the first driver does not stop the second from
        /// being tried. progressReport gets the installed count out of 2 at the start, after CDC
        /// and at the end, so a caller sees 0/2, then 0/2 or 1/2, then the final count.
        /// </summary>
        public static bool InstallAllDrivers(ResourceUnpacker unpacker, Devcon devcon, bool ignoreDriverUninstallMode, Action<string> progressReport, Action<string> errorPopup)
        {
            int drivers = 0;
            progressReport(drivers + "/2 Drivers Installed \nInstalling Drivers - Please Wait");

            string tempPath = unpacker.TempPath;
            string infPath = tempPath + Path.DirectorySeparatorChar + "Drivers" + Path.DirectorySeparatorChar + "CDC" + Path.DirectorySeparatorChar + "usb_cdc_ser.inf";
            bool cdcInstalled = false;
            bool stTubeInstalled = false;
            bool allSuccess = true;
            string stTubeFailReason = "";
            string cdcFailReason = "";
            // Receives the prior redirection state, which Wow64RevertWow64FsRedirection needs at
            // the end.
            IntPtr oldVal = IntPtr.Zero;
            bool redirectionDisabled;
            try
            {
                // With redirection disabled, a 32-bit process on 64-bit Windows sees the real
                // System32, so it can run pnputil and read the inf folder. If the call throws (for
                // example where it is unavailable), the flag stays false and nothing is reverted.
                redirectionDisabled = NativeMethods.Wow64DisableWow64FsRedirection(ref oldVal);
                Log.Print("Wow64Fs Redirection disabled:\t" + redirectionDisabled);
            }
            catch
            {
                redirectionDisabled = false;
            }
            bool cdcDriverExists = false;
            string existingCdcDriver = "";
            // Scans each device instance under this class key for a MatchingDeviceId that starts
            // with either CDC prefix below. A match counts only if its InfPath file still exists,
            // and otherwise scanning continues. A missing class key simply means no existing
            // driver was found.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E978-E325-11CE-BFC1-08002BE10318}", false);
            if (key != null)
            {
                foreach (string subkeyname in key.GetSubKeyNames())
                {
                    // The Properties subkey holds no device entry, so it is skipped.
                    if (subkeyname == "Properties")
                        continue;
                    RegistryKey skey = key.OpenSubKey(subkeyname, false);

                    object val = skey.GetValue("MatchingDeviceId");
                    object infpath = skey.GetValue("InfPath");
                    // Both values are read before the subkey is closed, so the comparisons below
                    // need no open handle.
                    skey.Close();
                    if (val != null && infpath != null)
                    {
                        if (val.ToString().StartsWith(@"usb\vid_27d9&pid_0002") || val.ToString().StartsWith(@"usb\vid_27d9&pid_0003"))
                        {
                            existingCdcDriver = infpath.ToString();
                            // For example, an InfPath of oem12.inf is checked as
                            // %windir%\inf\oem12.inf, so a registry entry whose file is gone does
                            // not count as installed.
                            if (File.Exists(Environment.GetEnvironmentVariable("windir") + @"\inf\" + existingCdcDriver))
                            {
                                cdcDriverExists = true;
                                cdcInstalled = true;
                                break;
                            }
                        }
                    }
                }
                key.Close();
            }

            // A driver found in the registry skips installation entirely. The section name passed
            // here is used only by the rundll32 fallback inside InstallDriver.
            if (!cdcDriverExists)
                cdcInstalled = InstallDriver(infPath, "DriverInstall", unpacker, errorPopup, ref cdcFailReason);
            else
            {
                Log.Print("CDC Driver found in Registry (" + existingCdcDriver + ")");
            }

            if (cdcInstalled)
            {
                drivers++;
                Log.Print("CDC Driver installed");
            }
            else
            {
                // A CDC failure marks the overall result as failed, but the STtube driver is still
                // processed.
                allSuccess = false;
                Log.Print("CDC Driver install failed: " + cdcFailReason);
                MessageBox.Show("CDC Driver install failed: " + cdcFailReason);
            }

            progressReport(drivers + "/2 Drivers Installed \nInstalling Drivers - Please Wait");

            // infPath is reused from here on for the STtube inf path.
            infPath = tempPath + Path.DirectorySeparatorChar + "Drivers" + Path.DirectorySeparatorChar + "STtube" + Path.DirectorySeparatorChar + "STtube.inf";
            // Unless told to skip this step, removes an installed package that looks like the
            // bundled STtube inf. This runs before the STtube registry check below.
            if (!ignoreDriverUninstallMode)
            {
                // The bundled inf's byte length serves as a cheap filter: only oem*.inf files of
                // exactly the same length are read and searched for the marker text.
                long fileLength = (new FileInfo(infPath)).Length;
                string dir = "";
                // System32 is taken from the first PATH entry ending in system32, in any letter
                // case, with the System special folder as the fallback. The inf folder is its
                // sibling, for example C:\Windows\System32\..\inf.
                string[] paths = Environment.GetEnvironmentVariable("PATH").Split(';');
                foreach (var p in paths)
                {
                    if (p.ToLower().EndsWith("system32"))
                    {
                        dir = p;
                        break;
                    }
                }
                if (dir == "")
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string infFolder = dir;
                infFolder += Path.DirectorySeparatorChar + "..";
                infFolder += Path.DirectorySeparatorChar + "inf";
                string[] files = Directory.GetFiles(infFolder, @"oem*.inf");
                // Every branch below ends with break, so at most one matching file is handled,
                // whatever the result of its uninstall.
                foreach (string infFile in files)
                {
                    long infFileLength = (new FileInfo(infFile)).Length;
                    if (infFileLength == fileLength)
                    {
                        string contents = File.ReadAllText(infFile);
                        if (contents.Contains("Zalmelin HR4 in DFU Mode"))
                        {
                            string pnpResult = devcon.UninstallDriver(infFile);
                            // An empty result from devcon.UninstallDriver is treated as pnputil
                            // being unavailable. Any other result is logged and accepted without
                            // further checks.
                            if (pnpResult == "")
                            {
                                Log.Print("PnPUtil could not be found. Retrying with DriverPackageUninstall");
                                int uninstallResult;
                                try
                                {
                                    // An exception here is mapped to -1 so that the rundll32
                                    // DefaultUninstall fallback below runs.
                                    uninstallResult = NativeMethods.DriverPackageUninstall(infFile, 32, IntPtr.Zero, out bool reboot);
                                }
                                catch (Exception ex)
                                {
                                    Log.Print("Exception occured: " + ex.Message);
                                    uninstallResult = -1;
                                }
                                if (uninstallResult == 0)
                                {
                                    Log.Print("DriverPackageUninstall Success");
                                    break;
                                }
                                else
                                {
                                    Log.Print("DriverPackageUninstall failed to delete driver. (" + uninstallResult + ")");
                                    Log.Print("Trying InstallHinfSection DefaultUninstall");
                                    // Runs the inf's DefaultUninstall section through rundll32
                                    // inside cmd. The trailing exit makes cmd quit after the
                                    // command, so the wait loop below can end.
                                    string args = "/K rundll32 setupapi.dll,InstallHinfSection DefaultUninstall 128 " + infPath + " & exit";
                                    Log.Print("Running: " + args);
                                    Process process = new Process();
                                    ProcessStartInfo info = new ProcessStartInfo();
                                    info.WindowStyle = ProcessWindowStyle.Hidden;
                                    info.RedirectStandardOutput = true;
                                    info.UseShellExecute = false;
                                    info.Verb = "runas";
                                    info.FileName = "cmd.exe";
                                    info.Arguments = args;
                                    info.CreateNoWindow = true;
                                    process.StartInfo = info;
                                    process.Start();
                                    // Polls every 200 ms while pumping WinForms messages with
                                    // DoEvents, so the UI keeps responding during the wait. Output
                                    // is read only after the process has exited.
                                    while (!(process.HasExited))
                                    {
                                        Application.DoEvents();
                                        process.WaitForExit(200);
                                    }
                                    string ret = process.StandardOutput.ReadToEnd();
                                    Log.Print(ret);
                                    Log.Print("Exit Code: " + process.ExitCode);
                                    if (process.ExitCode == 0)
                                    {
                                        Log.Print("InstallHinfSection DefaultUninstall succeeded");
                                        break;
                                    }
                                    else
                                    {
                                        Log.Print("InstallHinfSection DefaultUninstall failed to delete driver.");
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                Log.Print("PnPUtil found. " + pnpResult);
                                break;
                            }
                        }
                    }
                }
            }

            bool stTubeDriverExists = false;
            string existingStTubeDriver = "";
            // Uses the same scan as the CDC check, against a different class key and two prefixes,
            // one of which, pid_0002, is also checked for CDC.
            key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{36FC9E60-C465-11CF-8056-444553540000}", false);
            if (key != null)
            {
                foreach (string subkeyname in key.GetSubKeyNames())
                {
                    if (subkeyname == "Properties")
                        continue;
                    RegistryKey skey = key.OpenSubKey(subkeyname, false);

                    object val = skey.GetValue("MatchingDeviceId");
                    object infpath = skey.GetValue("InfPath");
                    skey.Close();
                    if (val != null && infpath != null)
                    {
                        if (val.ToString().StartsWith(@"usb\vid_27d9&pid_0001") || val.ToString().StartsWith(@"usb\vid_27d9&pid_0002"))
                        {
                            existingStTubeDriver = infpath.ToString();
                            if (File.Exists(Environment.GetEnvironmentVariable("windir") + @"\inf\" + existingStTubeDriver))
                            {
                                stTubeDriverExists = true;
                                stTubeInstalled = true;
                                break;
                            }
                        }
                    }
                }
                key.Close();
            }
            // The STtube install passes its own inf section name, which only the rundll32 fallback
            // uses.
            if (!stTubeDriverExists)
                stTubeInstalled = InstallDriver(infPath, "STTub30.Device", unpacker, errorPopup, ref stTubeFailReason);
            else
            {
                Log.Print("STtube Driver found in Registry (" + existingStTubeDriver + ")");
            }

            if (stTubeInstalled)
            {
                drivers++;
                Log.Print("STtube Driver installed");
            }
            else
            {
                allSuccess = false;
                Log.Print("STtube Driver install failed: " + stTubeFailReason);
                // An STtube failure is reported through the errorPopup callback and also sets the
                // overall result to false.
                errorPopup("STtube Driver install failed: " + stTubeFailReason);
            }

            // Redirection is reverted only after both installs and the inf folder scan, which all
            // run with it disabled. This is skipped when disabling failed or threw.
            if (redirectionDisabled)
            {
                bool reverted = NativeMethods.Wow64RevertWow64FsRedirection(oldVal);
                Log.Print("Wow64Fs Redirection reverted:\t" + reverted);
            }

            progressReport(drivers + "/2 Drivers Installed" + "\n");
            return allSuccess;
        }

        /// <summary>
        /// Returns true when the package at infPath is installed or already present, and otherwise
        /// returns false with failReason set. failReason is cleared on entry and can stay set even
        /// on success, as with result 183. infSection is used only by the final rundll32 fallback.
        /// </summary>
        static private bool InstallDriver(string infPath, string infSection, ResourceUnpacker unpacker, Action<string> errorPopup, ref string failReason)
        {
            string arg;
            int result;
            bool retVal = false;
            failReason = "";
            try
            {
                // The path is quoted so that spaces in the temp folder path reach pnputil as a
                // single argument.
                arg = "-a \"" + infPath + "\"";
                Process process = new Process();
                ProcessStartInfo info = new ProcessStartInfo();
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.RedirectStandardOutput = true;
                info.UseShellExecute = false;
                info.Verb = "runas";
                info.FileName = "pnputil.exe";
                info.Arguments = arg;
                info.CreateNoWindow = true;
                process.StartInfo = info;
                process.Start();
                while (!(process.HasExited))
                {
                    Application.DoEvents();
                    process.WaitForExit(200);
                }
                string ret = process.StandardOutput.ReadToEnd();
                Log.Print(ret);
                Log.Print("Exit Code: " + process.ExitCode);
                // Success is judged first by the output text and then by the exit code. Output
                // containing "driver package failed" returns false at once with no fallback. Any
                // other failure, or an exception such as pnputil not starting, falls through to
                // DriverPackagePreinstall.
                if (ret.IndexOf("added successfully") != -1)
                    retVal = true;
                else
                {
                    if (process.ExitCode == 0 || process.ExitCode == 0x103) //0x103 means already installed
                        return true;
                    else
                    {
                        int ind = ret.IndexOf("driver package failed");
                        if (ind != -1)
                        {
                            // The reason is the text from 24 characters past the match start up to
                            // "Total attempted". If that phrase is missing, the length goes
                            // negative, Substring throws, and the catch below leads to the
                            // fallback instead.
                            failReason = ret.Substring(ind + 24, ret.IndexOf("Total attempted") - ind - 24);
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                retVal = false;
            }

            if (!retVal)
            {
                Log.Print("Attempting to install driver using DriverPackagePreinstall (difxapi.dll)");
                try
                {
                    // If this throws, the unpacker loads difxapi and the call is retried once. A
                    // second throw switches to rundll32 InstallHinfSection with infSection.
                    result = NativeMethods.DriverPackagePreinstall(infPath, 16);
                }
                catch
                {
                    unpacker.LoadDifxapi();
                    try
                    {
                        result = NativeMethods.DriverPackagePreinstall(infPath, 16);
                    }
                    catch
                    {
                        arg = @"/K rundll32 setupapi.dll,InstallHinfSection " + infSection + " 128 " + infPath + " & exit";
                        Log.Print("Running: " + arg);
                        Process process = new Process();
                        ProcessStartInfo info = new ProcessStartInfo();
                        info.WindowStyle = ProcessWindowStyle.Hidden;
                        info.RedirectStandardOutput = true;
                        info.UseShellExecute = false;
                        info.Verb = "runas";
                        info.FileName = "cmd.exe";
                        info.Arguments = arg;
                        info.CreateNoWindow = true;
                        process.StartInfo = info;
                        process.Start();
                        while (!(process.HasExited))
                        {
                            Application.DoEvents();
                            process.WaitForExit(200);
                        }
                        string ret = process.StandardOutput.ReadToEnd();
                        Log.Print(ret);
                        Log.Print("Exit Code: " + process.ExitCode);
                        if (process.ExitCode == 0)
                            return true;
                        else
                        {
                            errorPopup("Error: Unable to install drivers automatically!\nDriver files are located here: \n" + Path.GetDirectoryName(infPath));
                            // Opens the folder above the inf's own folder in the shell, for
                            // example TempPath\Drivers for TempPath\Drivers\STtube\STtube.inf, so
                            // the user can install the driver by hand.
                            Process.Start(Directory.GetParent(Path.GetDirectoryName(infPath)).ToString());
                            Log.Print("Drivers must be installed manually");
                            failReason = "Drivers must be installed manually";
                            return false;
                        }
                    }
                }
                // Result 183 (already exists) counts as success even though failReason is set, and
                // 5 means access denied. Any other code is formatted in decimal and hex, so 1234
                // becomes "Error: 1234 (0x000004D2)" and -1 becomes "Error: -1 (0xFFFFFFFF)".
                if (result != 0)
                {
                    if (result == 183)
                    {
                        failReason = "Driver already exists";
                        Log.Print("Driver already exists");
                        retVal = true;
                    }
                    else if (result == 5)
                    {
                        failReason = "Access Denied";
                        Log.Print("Access Denied");
                    }
                    else
                        failReason = string.Format("Error: {0:D} (0x{0:X8})", result);
                }
                else
                {
                    retVal = true;
                }
            }

            return retVal;
        }
        #endregion
    }
}
