/*
 * Event data that carries a status message, a percentage and a task number, all of which can be
 * changed after construction.
 */
using System;

namespace HRUpdater
{
    public class CurrentTaskEventArgs : EventArgs
    {
        public CurrentTaskEventArgs(string message, int percent, int taskNumber)
        {
            Message = message;
            Percent = percent;
            TaskNumber = taskNumber;
        }

        public string Message { get; set; }
        public int Percent { get; set; }
        public int TaskNumber { get; set; }
    }
}
