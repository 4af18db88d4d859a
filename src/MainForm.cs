using System;
using System.Drawing;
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

        public MainForm(FlagFiles flags)
        {
            m_flags = flags;
            Text = "HR4 Updater";
            ClientSize = new Size(460, 160);
            AddButton("Install Drivers", InstallDrivers);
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

        private void InstallDrivers(object sender, EventArgs e)
        {
            DriverInstall.InstallAllDrivers(new ResourceUnpacker(), new Devcon(), m_flags.IgnoreDriverUninstallMode,
                                            text => { m_status.Text = text; m_status.Refresh(); },
                                            text => MessageBox.Show(this, text, Text));
        }
    }
}
