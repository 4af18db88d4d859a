/*
 * Wraps a single text message as event data; handlers may overwrite it.
 */
using System;

namespace HRUpdater
{
    public class CustomEventArgs : EventArgs
    {
        public CustomEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
