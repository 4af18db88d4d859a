using System;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace HRUpdater
{
    /// <summary>
    /// Runs the device jobs (Connect, Back Up, Send File, Restore, DFU mode) through one
    /// BinaryAgProtocol and reports each step through TaskUpdate, and failures through
    /// ErrorOccurred with the step and the protocol's error code. Each job returns DEVICE_SUCCESS
    /// or that error code.
    /// </summary>
    internal class DeviceUpdater : IDisposable
    {
        /// <summary>
        /// The serial settings passed to Connect are 115200 baud, no parity, 8 data bits and one
        /// stop bit.
        /// </summary>
        private const int BaudRate = 115200;

        private readonly BinaryAgProtocol m_protocol = new BinaryAgProtocol(new Devcon());
        private readonly string m_backupFolder;
        private string m_step = "";
        private int m_stepNumber;

        public event EventHandler<CurrentTaskEventArgs> TaskUpdate;
        public event EventHandler<CustomEventArgs> ErrorOccurred;

        public DeviceUpdater(string launchPath)
        {
            m_backupFolder = Path.Combine(launchPath, "Backup");
            // The handler reads m_stepNumber and m_step when it is called, so progress is reported
            // under whichever step Step set last.
            m_protocol.SendFileProgressHandler = percent => Report(m_stepNumber, m_step, percent);
            // Integer division truncates, so a time of 2500 shows as "2 s".
            m_protocol.SendFileVerificationHandler = time => Report(m_stepNumber, m_step + " - verifying on the device (" + time / 1000 + " s)", 100);
        }

        public int Connect(string portName)
        {
            Step(1, "Connecting to " + portName);
            bool backupRestoreRequired;
            int ret = m_protocol.Connect(portName, BaudRate, Parity.None, 8, StopBits.One, out backupRestoreRequired);
            if (ret != BinaryAgProtocol.DEVICE_SUCCESS)
                return Fail(ret);

            Step(2, "Reading the unit type");
            // A negative result is an error code and is passed on unchanged. Zero and above is the
            // value itself.
            int unitType = m_protocol.GetDeviceType();
            if (unitType < 0)
                return Fail(unitType);
            Step(3, "Reading the hardware version");
            int hardware = m_protocol.GetDeviceVersion(BinaryAgProtocol.DeviceVersionType.Hardware);
            if (hardware < 0)
                return Fail(hardware);
            Step(4, "Reading the software version");
            int software = m_protocol.GetDeviceVersion(BinaryAgProtocol.DeviceVersionType.Software);
            if (software < 0)
                return Fail(software);
            Step(5, "Reading the file system version");
            BinaryAgProtocol.FileSystemVersion fileSystem;
            m_protocol.GetFileSystemVersion(out fileSystem);

            Report(5, "Connected: unit type " + unitType + ", hardware " + VersionText(hardware) + ", software " + VersionText(software) +
                      ", file system " + fileSystem + ", backup restore pending: " + (backupRestoreRequired ? "yes" : "no"), 100);
            return BinaryAgProtocol.DEVICE_SUCCESS;
        }

        public int BackUp()
        {
            Step(1, "Turning data transfer mode on");
            int ret = m_protocol.SetDataTransferMode(true);
            if (ret < 0)
                return Fail(ret);

            Step(2, "Asking for the upgradable file");
            string fileName = "";
            byte numberOfFiles = 0;
            // Success here leads straight into the copy. Any failure from either call falls
            // through to the shared failure branch below.
            ret = m_protocol.AskForUpgradableFile(ref fileName, ref numberOfFiles);
            if (ret == BinaryAgProtocol.DEVICE_SUCCESS)
            {
                Step(3, "Backing up " + fileName + " (" + numberOfFiles + " file(s) on the device)");
                // This does nothing when the folder already exists.
                Directory.CreateDirectory(m_backupFolder);
                ret = m_protocol.GetFile(fileName, Path.Combine(m_backupFolder, fileName));
            }
            if (ret != BinaryAgProtocol.DEVICE_SUCCESS)
            {
                // Data transfer mode is turned off before failing. Its own result is ignored, so
                // the first error is the one returned.
                m_protocol.SetDataTransferMode(false);
                return Fail(ret);
            }

            Step(4, "Turning data transfer mode off");
            ret = m_protocol.SetDataTransferMode(false);
            if (ret < 0)
                return Fail(ret);
            Report(4, "Backed up " + fileName + " to " + m_backupFolder, 100);
            return BinaryAgProtocol.DEVICE_SUCCESS;
        }

        public int SendFile(string localFileName)
        {
            string deviceFileName = Path.GetFileName(localFileName);
            Step(1, "Sending " + deviceFileName);
            int ret = m_protocol.PostFile(deviceFileName, localFileName);
            if (ret != BinaryAgProtocol.DEVICE_SUCCESS)
                return Fail(ret);
            Report(1, "Sent " + deviceFileName, 100);
            return BinaryAgProtocol.DEVICE_SUCCESS;
        }

        /// <summary>
        /// Posts the newest file in the Backup folder back to the device and tells it that the
        /// restore is complete.
        /// </summary>
        public int Restore()
        {
            // An empty or missing folder gives null, which becomes UPDATER_ERR_FILE_NOT_FOUND
            // below. With several files, the one with the latest write time wins.
            string backup = Directory.Exists(m_backupFolder) ? Directory.GetFiles(m_backupFolder).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault() : null;
            // The step is set before the null check, so the failure message names it.
            Step(1, "Restoring " + (backup ?? "nothing: no backup in " + m_backupFolder));
            if (backup == null)
                return Fail(BinaryAgProtocol.UPDATER_ERR_FILE_NOT_FOUND);
            int ret = m_protocol.PostDatabaseFile(Path.GetFileName(backup), backup);
            if (ret != BinaryAgProtocol.DEVICE_SUCCESS)
                return Fail(ret);

            Step(2, "Telling the device that the restore is complete");
            m_protocol.RestoreComplete();
            Report(2, "Restored " + Path.GetFileName(backup), 100);
            return BinaryAgProtocol.DEVICE_SUCCESS;
        }

        public int SetDfuMode()
        {
            Step(1, "Switching to DFU mode");
            int ret = m_protocol.SetFactoryMode();
            if (ret != BinaryAgProtocol.DEVICE_SUCCESS)
                return Fail(ret);
            Report(1, "The device is switching to DFU mode", 100);
            return BinaryAgProtocol.DEVICE_SUCCESS;
        }

        public void Dispose()
        {
            m_protocol.Dispose();
        }

        /// <summary>
        /// Decodes a decimal-packed version: the last three digits, the two digits above them, then
        /// the rest. For example, 216233 gives "2.16.233" and 1003005 gives "10.3.5", with no zero
        /// padding.
        /// </summary>
        private static string VersionText(int version)
        {
            return version / 100000 + "." + version / 1000 % 100 + "." + version % 1000;
        }

        /// <summary>
        /// Every job calls this before any Fail, because the Fail message and the progress handlers
        /// use the step stored here.
        /// </summary>
        private void Step(int number, string step)
        {
            m_stepNumber = number;
            m_step = step;
            Report(number, step, 0);
        }

        /// <summary>
        /// The event is raised on the thread running the job, so subscribers must marshal to their
        /// own thread.
        /// </summary>
        private void Report(int number, string message, int percent)
        {
            Log.Print(message + " (" + percent + "%)");
            TaskUpdate?.Invoke(this, new CurrentTaskEventArgs(message, percent, number));
        }

        /// <summary>
        /// The error is returned unchanged, so a job can end with "return Fail(ret)".
        /// </summary>
        private int Fail(int error)
        {
            string message = m_step + " failed: error " + error;
            Log.Print(message);
            ErrorOccurred?.Invoke(this, new CustomEventArgs(message));
            return error;
        }
    }
}
