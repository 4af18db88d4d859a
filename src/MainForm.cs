using System;
using System.Drawing;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HRUpdater
{
    /// <summary>
    /// The updater window: a status line, a progress bar and the buttons that start each job.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly FlagFiles m_flags;
        private readonly Label m_status = new Label { Dock = DockStyle.Top, Height = 60, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ProgressBar m_progress = new ProgressBar { Dock = DockStyle.Top };
        private readonly FlowLayoutPanel m_buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        private readonly ComboBox m_port = new ComboBox { Width = 200 };
        private readonly DeviceUpdater m_device;

        public MainForm(FlagFiles flags)
        {
            m_flags = flags;
            m_device = new DeviceUpdater(flags.LaunchPath);
            // Jobs raise events on a worker thread, so BeginInvoke moves the work to the UI
            // thread. Percent is clamped because ProgressBar.Value throws outside 0 to 100.
            m_device.TaskUpdate += (sender, e) => BeginInvoke(new Action(() => { m_status.Text = e.Message; m_progress.Value = Math.Max(0, Math.Min(100, e.Percent)); }));
            m_device.ErrorOccurred += (sender, e) => BeginInvoke(new Action(() => MessageBox.Show(this, e.Message, Text)));
            Text = "HR4 Updater";
            ClientSize = new Size(560, 190);
            m_port.Items.AddRange(SerialPort.GetPortNames());
            m_buttons.Controls.Add(m_port);
            // The port name is read on the UI thread before the job starts, because the job runs
            // on a worker.
            AddButton("Connect", (sender, e) => { string portName = m_port.Text; RunJob(() => m_device.Connect(portName)); });
            AddButton("Back Up", (sender, e) => RunJob(m_device.BackUp));
            AddButton("Send File...", SendFile);
            AddButton("Restore", (sender, e) => RunJob(m_device.Restore));
            AddButton("DFU Mode", (sender, e) => RunJob(m_device.SetDfuMode));
            AddButton("Install Drivers", InstallDrivers);
            // Docking lays out the last added control first: the status line goes on top, the
            // progress bar below it, and the buttons fill the rest.
            Controls.Add(m_buttons);
            Controls.Add(m_progress);
            Controls.Add(m_status);
        }

        private void AddButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            m_buttons.Controls.Add(button);
        }

        private void SendFile(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // The name is copied out before the dialog is disposed.
                string fileName = dialog.FileName;
                RunJob(() => m_device.SendFile(fileName));
            }
        }

        /// <summary>
        /// Runs a device job off the UI thread, with the buttons disabled until it ends.
        /// </summary>
        private void RunJob(Func<int> job)
        {
            m_buttons.Enabled = false;
            // Must be called on the UI thread, which the continuation returns to. The buttons come
            // back on whether the job returned or threw.
            Task.Run(job).ContinueWith(done => m_buttons.Enabled = true, TaskScheduler.FromCurrentSynchronizationContext());
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_device.Dispose();
            base.OnFormClosed(e);
        }

        private void InstallDrivers(object sender, EventArgs e)
        {
            // This runs on the UI thread, so Refresh repaints the status line while the install
            // blocks the message loop.
            DriverInstall.InstallAllDrivers(new ResourceUnpacker(), new Devcon(), m_flags.IgnoreDriverUninstallMode,
                                            text => { m_status.Text = text; m_status.Refresh(); },
                                            text => MessageBox.Show(this, text, Text));
        }
    }
}
