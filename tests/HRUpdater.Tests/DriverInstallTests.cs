/*
 * Runs InstallAllDrivers against a fake Windows tree built for each test in its own temporary
 * folder, with PATH set to just the folder holding a copied pnputil stub and the registry
 * redirected into that tree. Each test first prepares the inf folder, the unpacked driver files or
 * the registry. It then calls Install and checks the progress and error messages collected through
 * the callbacks, along with the oem*.inf packages left in the fake inf folder. Dispose removes the
 * whole temporary tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace HRUpdater.Tests
{
    /// <summary>
    /// InstallAllDrivers against the pnputil stand-in, in a Windows folder of the test's own. The
    /// tests share the process environment (PATH, windir, registry), so they run in one class.
    /// </summary>
    public class DriverInstallTests : IDisposable
    {
        private readonly string m_windows;
        private readonly string m_inf;
        private readonly List<string> m_progress = new List<string>();
        private readonly List<string> m_errors = new List<string>();
        private readonly ResourceUnpacker m_unpacker = new ResourceUnpacker();

        public DriverInstallTests()
        {
            string root = Path.Combine(Path.GetTempPath(), "HRUpdaterTests-" + Guid.NewGuid().ToString("N"));
            m_windows = Path.Combine(root, "windows");
            m_inf = Path.Combine(m_windows, "inf");
            string system32 = Path.Combine(m_windows, "system32");
            Directory.CreateDirectory(system32);
            Directory.CreateDirectory(m_inf);
            string stub = Path.Combine(system32, "pnputil.exe");
            File.Copy(Path.Combine(RepoRoot(), "stubs", "windows", "system32", "pnputil.exe"), stub);
            // The stub is made executable with /bin/chmod, so these tests expect a Unix host.
            Process.Start("/bin/chmod", "+x " + stub).WaitForExit();
            // PATH is replaced rather than extended, so the only pnputil that can be found is the
            // stub. windir names the fake tree as the Windows folder, and MONO_REGISTRY_PATH keeps
            // registry writes inside the temporary root.
            Environment.SetEnvironmentVariable("PATH", system32);
            Environment.SetEnvironmentVariable("windir", m_windows);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
        }

        public void Dispose()
        {
            // m_windows sits directly under the temporary root, so its parent is the folder made
            // in the constructor.
            Directory.Delete(Path.GetDirectoryName(m_windows), true);
        }

        private static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the build output one folder at a time until it reaches a folder holding
            // stubs. The trailing separator is trimmed first so that GetDirectoryName moves up a
            // level instead of returning the same folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        private bool Install(bool ignoreDriverUninstall)
        {
            return DriverInstall.InstallAllDrivers(m_unpacker, new Devcon(), ignoreDriverUninstall, m_progress.Add, m_errors.Add);
        }

        private string[] Published()
        {
            // Returns the text of each oem*.inf present, whether it was published during Install
            // or written by the test beforehand.
            return Directory.GetFiles(m_inf, "oem*.inf").Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void InstallsBothDriversWithUninstallSkipped()
        {
            Assert.True(Install(true));
            Assert.Equal("2/2 Drivers Installed\n", m_progress.Last());
            Assert.Empty(m_errors);
            string[] published = Published();
            Assert.Equal(2, published.Length);
            Assert.Contains(published, text => text.Contains("[DriverInstall]"));
            Assert.Contains(published, text => text.Contains("Zalmelin HR4 in DFU Mode"));
        }

        [Fact]
        public void OlderSttubePackageIsDeletedBeforeTheNewOne()
        {
            string bundled = File.ReadAllText(Path.Combine(m_unpacker.TempPath, "Drivers", "STtube", "STtube.inf"));
            // The bundled package with only its version text lowered, planted as oem4.inf. Because
            // uninstall is not ignored, Install is expected to delete it before publishing the
            // bundled one.
            string older = bundled.Replace("3.0.0.0", "2.9.9.9");
            Assert.Equal(bundled.Length, older.Length);
            File.WriteAllText(Path.Combine(m_inf, "oem4.inf"), older);

            Assert.True(Install(false));
            Assert.False(File.Exists(Path.Combine(m_inf, "oem4.inf")));
            Assert.DoesNotContain(Published(), text => text.Contains("2.9.9.9"));
            Assert.Single(Published(), text => text == bundled);
        }

        [Fact]
        public void RegisteredCdcDriverIsNotInstalledAgain()
        {
            File.WriteAllText(Path.Combine(m_inf, "oem7.inf"), "registered CDC package");
            // This entry under the Ports device class pairs a USB hardware ID with oem7.inf.
            // Install should treat it as an already installed CDC driver: it is counted as
            // installed, and no [DriverInstall] package is published.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E978-E325-11CE-BFC1-08002BE10318}\0000"))
            {
                key.SetValue("MatchingDeviceId", @"usb\vid_27d9&pid_0003");
                key.SetValue("InfPath", "oem7.inf");
            }

            Assert.True(Install(true));
            Assert.Equal("2/2 Drivers Installed\n", m_progress.Last());
            string[] published = Published();
            Assert.Equal(2, published.Length);
            Assert.DoesNotContain(published, text => text.Contains("[DriverInstall]"));
        }

        [Fact]
        public void FailingSttubeInstallReachesErrorPopup()
        {
            // Overwriting the unpacked STtube.inf with text lacking a version section makes that
            // one install fail. As a result, only one of the two drivers is counted, and exactly
            // one error reaches the callback.
            File.WriteAllText(Path.Combine(m_unpacker.TempPath, "Drivers", "STtube", "STtube.inf"), "; no version section\n");

            Assert.False(Install(true));
            Assert.Equal("1/2 Drivers Installed\n", m_progress.Last());
            string error = Assert.Single(m_errors);
            Assert.StartsWith("STtube Driver install failed: Invalid INF passed as parameter.", error);
        }
    }
}
