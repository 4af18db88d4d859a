using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// BinaryAgProtocol allows one open port per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HRUpdater.DeviceTests
{
    /// <summary>
    /// The window's device jobs through DeviceUpdater, against the HR4 stand-in on a pty pair.
    /// </summary>
    public class DeviceJobTests : IDisposable
    {
        private readonly DeviceLine m_line = new DeviceLine();
        private readonly DeviceUpdater m_updater;
        private readonly List<CurrentTaskEventArgs> m_tasks = new List<CurrentTaskEventArgs>();
        private readonly List<string> m_errors = new List<string>();

        public DeviceJobTests()
        {
            m_updater = new DeviceUpdater(m_line.LaunchFolder);
            m_updater.TaskUpdate += (sender, e) => m_tasks.Add(e);
            m_updater.ErrorOccurred += (sender, e) => m_errors.Add(e.Message);
        }

        public void Dispose()
        {
            m_updater.Dispose();
            m_line.Dispose();
        }

        private static int Run(Func<int> job)
        {
            // A 90 second bound turns a hung job into a test failure instead of a stalled run.
            Task<int> running = Task.Run(job);
            Assert.True(running.Wait(TimeSpan.FromSeconds(90)), "the job did not end");
            return running.Result;
        }

        private int Connect()
        {
            return Run(() => m_updater.Connect(m_line.Port));
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            // Seeding with the count gives the same bytes on every run for a given size.
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void ConnectShowsTheDetailsFromFramesThatNeedEscapes()
        {
            // Software 16.3.220 holds DLE and ETX bytes and sums to a DLE checksum; hardware
            // 2.16.233 holds STX and DLE and sums to an ETX checksum.
            m_line.StartDevice("--unit-type", "3", "--software", "16.3.220", "--hardware", "2.16.233", "--fs-version", "84");

            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Connect());
            // The fs-version argument is hex, so the device reports 0x84. That value is expected
            // to print as SplitPartition.
            Assert.Equal("Connected: unit type 3, hardware 2.16.233, software 16.3.220, file system SplitPartition, backup restore pending: no",
                         m_tasks.Last().Message);
        }

        [Fact]
        public void BackUpLeavesTheDeviceFileInBackup()
        {
            byte[] records = RandomBytes(100000);
            File.WriteAllBytes(Path.Combine(m_line.DeviceFolder, "records.db"), records);
            m_line.StartDevice();
            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Connect());

            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Run(m_updater.BackUp));
            Assert.Equal(records, File.ReadAllBytes(Path.Combine(m_line.LaunchFolder, "Backup", "records.db")));
            // Step reports 0 and the final Report uses step 4, so 100% on step 3 can only come
            // from transfer progress.
            Assert.Contains(m_tasks, task => task.TaskNumber == 3 && task.Percent == 100);
            Assert.Empty(m_errors);
        }

        [Fact]
        public void SendFileStoresTheFileOnTheDevice()
        {
            string local = Path.Combine(m_line.LaunchFolder, "settings.cfg");
            File.WriteAllBytes(local, RandomBytes(20000));
            m_line.StartDevice();
            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Connect());

            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Run(() => m_updater.SendFile(local)));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(m_line.DeviceFolder, "settings.cfg")));
            Assert.Contains(m_tasks, task => task.Percent == 100);
        }

        [Fact]
        public void RestorePostsTheBackupAndTheDeviceLeavesRestoringBackup()
        {
            byte[] backup = RandomBytes(300 * 1024);
            Directory.CreateDirectory(Path.Combine(m_line.LaunchFolder, "Backup"));
            File.WriteAllBytes(Path.Combine(m_line.LaunchFolder, "Backup", "records.db"), backup);
            m_line.StartDevice("--status", "restoring");
            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Connect());
            Assert.EndsWith("backup restore pending: yes", m_tasks.Last().Message);

            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Run(m_updater.Restore));
            Assert.Equal(backup, File.ReadAllBytes(Path.Combine(m_line.DeviceFolder, "records.db")));
            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Connect());
            Assert.EndsWith("backup restore pending: no", m_tasks.Last().Message);
        }

        [Fact]
        public void DfuModeSucceedsWhenAnsweredAndTimesOutWhenNot()
        {
            m_line.StartDevice();
            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Connect());
            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Run(m_updater.SetDfuMode));

            m_line.StopDevice();
            Assert.Equal(BinaryAgProtocol.DEVICE_ERR_TIME_OUT, Run(m_updater.SetDfuMode));
            // The first DFU call succeeded, so this timeout is the only error recorded.
            Assert.Equal("Switching to DFU mode failed: error " + BinaryAgProtocol.DEVICE_ERR_TIME_OUT, Assert.Single(m_errors));
        }

        [Fact]
        public void ConnectLeavesTheChargingScreen()
        {
            // Success requires Connect to get through a device that starts in charging status.
            m_line.StartDevice("--status", "charging");
            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Connect());
        }

        [Fact]
        public void ConnectRefusesAUnitTypeOverTen()
        {
            m_line.StartDevice("--unit-type", "11");
            Assert.Equal(BinaryAgProtocol.DEVICE_ERR_INVALID_UNIT_TYPE, Connect());
        }

        [Fact]
        public void GettingAFileTheDeviceLacksIsAnInvalidMessage()
        {
            m_line.StartDevice();
            // A null Devcon is passed because this test drives the protocol directly, without
            // DeviceUpdater.
            using (BinaryAgProtocol protocol = new BinaryAgProtocol(null))
            {
                bool backupRestoreRequired;
                Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, protocol.Connect(m_line.Port, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One, out backupRestoreRequired));
                Assert.Equal(BinaryAgProtocol.DEVICE_ERR_INVALID_MESSAGE, protocol.GetFile("missing.db", Path.Combine(m_line.LaunchFolder, "missing.db")));
            }
        }

        [Fact]
        public void BadPortNamesReturnErrorsAndALaterConnectSucceeds()
        {
            m_line.StartDevice();
            // A failed open must not hold the one port allowed per process, or the final Connect
            // would fail.
            Assert.Equal(BinaryAgProtocol.DEVICE_ERR_INTERNAL, Run(() => m_updater.Connect("")));
            Assert.Equal(BinaryAgProtocol.DEVICE_ERR_INTERNAL, Run(() => m_updater.Connect(m_line.Port + "-missing")));
            Assert.Equal(BinaryAgProtocol.DEVICE_SUCCESS, Connect());
        }

        [Fact]
        public void TransfersNeedAConnectionAndALocalFile()
        {
            // No device is started and nothing is connected, so both transfers must fail before
            // using a port.
            using (BinaryAgProtocol protocol = new BinaryAgProtocol(null))
            {
                Assert.Equal(BinaryAgProtocol.DEVICE_ERR_PORT_NOT_OPEN, protocol.GetFile("records.db", Path.Combine(m_line.LaunchFolder, "records.db")));
                Assert.Equal(BinaryAgProtocol.DEVICE_ERR_PORT_NOT_OPEN, protocol.PostFile("records.db", new MemoryStream(new byte[10]), 1000));
            }
            // The missing local file must be reported as UPDATER_ERR_FILE_NOT_FOUND even with no
            // device connected.
            Assert.Equal(BinaryAgProtocol.UPDATER_ERR_FILE_NOT_FOUND, m_updater.SendFile(Path.Combine(m_line.LaunchFolder, "missing.db")));
        }
    }
}
