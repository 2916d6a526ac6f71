/*
 * Event data pairing an error message with its exception, both fixed when the object is
 * constructed.
 */
using System;

namespace melriFen
{
    public class ErrorArgs : EventArgs
    {
        public ErrorArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }
}
