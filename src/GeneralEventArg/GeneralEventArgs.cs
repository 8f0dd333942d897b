using System;

namespace GeneralEventArg
{
    /// <summary>
    /// Event data for messages and errors raised by the controller, the switchboards and the
    /// devices.
    /// </summary>
    public class GeneralEventArgs : EventArgs
    {
        public string Message { get; }
        public ErrorLevel Level { get; }

        public GeneralEventArgs(string message, ErrorLevel level)
        {
            Message = message;
            Level = level;
        }

        public enum ErrorLevel
        {
            Error,
        }
    }
}
