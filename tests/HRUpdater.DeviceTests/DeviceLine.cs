using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace HRUpdater.DeviceTests
{
    /// <summary>
    /// A socat pty pair in a temporary folder: the program opens Port, the HR4 stand-in the other
    /// end, serving DeviceFolder. LaunchFolder stands for the program's launch folder.
    /// </summary>
    internal sealed class DeviceLine : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps concurrent lines from sharing links or folders.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "hr4-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_socat;
        private Process m_device;

        public string Port => Path.Combine(m_root, "host");
        public string DeviceFolder => Path.Combine(m_root, "device");
        public string LaunchFolder => Path.Combine(m_root, "launch");

        public DeviceLine()
        {
            // Creating these folders also creates m_root, which has to exist before socat can
            // place its links inside it.
            Directory.CreateDirectory(DeviceFolder);
            Directory.CreateDirectory(LaunchFolder);
            string devicePort = Path.Combine(m_root, "hr4");
            m_socat = Process.Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + devicePort);
            // Polls up to 100 times at 50 ms, about five seconds, for both links, and carries on
            // even if they never appear.
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(devicePort)); i++)
                Thread.Sleep(50);
        }

        /// <summary>Starts the stand-in with its options and waits until it has opened its end.</summary>
        public void StartDevice(params string[] options)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HR4Device.dll"));
            info.ArgumentList.Add(Path.Combine(m_root, "hr4"));
            info.ArgumentList.Add(DeviceFolder);
            foreach (string option in options)
                info.ArgumentList.Add(option);
            using (ManualResetEventSlim ready = new ManualResetEventSlim())
            {
                m_device = new Process { StartInfo = info };
                m_device.OutputDataReceived += (sender, e) => { Console.WriteLine("HR4: " + e.Data); ready.Set(); };
                m_device.Start();
                m_device.BeginOutputReadLine();
                Assert.True(ready.Wait(TimeSpan.FromSeconds(20)), "the HR4 stand-in did not start");
            }
        }

        public void StopDevice()
        {
            m_device.Kill();
            m_device.WaitForExit();
        }

        public void Dispose()
        {
            // m_device is null when StartDevice was never called, so the device is only stopped if
            // it was started and is still running.
            if (m_device != null && !m_device.HasExited)
                StopDevice();
            m_socat.Kill();
            m_socat.WaitForExit();
            Directory.Delete(m_root, true);
        }
    }
}
