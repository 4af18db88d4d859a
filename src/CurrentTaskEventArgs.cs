using System;

namespace HRUpdater
{
    /// <summary>
    /// Event data for a progress update, holding a message, a percentage and the number of the
    /// current task.
    /// </summary>
    public class CurrentTaskEventArgs : EventArgs
    {
        public CurrentTaskEventArgs(string s, int per, int n)
        {
            Message = s;
            Percent = per;
            TaskNumber = n;
        }

        public string Message { get; set; }
        public int Percent { get; set; }
        public int TaskNumber { get; set; }
    }
}
