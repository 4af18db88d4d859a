using System;
using System.Windows.Forms;

namespace HRUpdater
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // The flags are set before anything logs, and the form receives the same instance.
            Log.Flags = new FlagFiles(AppDomain.CurrentDomain.BaseDirectory);
            Log.Print("HRUpdater started in " + Log.Flags.LaunchPath);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(Log.Flags));
        }
    }
}
