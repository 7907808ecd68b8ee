using System;

namespace ReLauncher
{
    /// <summary>
    /// One queued log entry. Its date and time are taken when the entry is made, so a later flush
    /// still writes when the message was logged.
    /// </summary>
    public class Log
    {
        public Log(string message)
        {
            var now = DateTime.Now;
            Message = message;
            // Prefixes the log file's name, so it must be valid in a file name; one file per day.
            LogDate = now.ToString("yyyy_MM_dd");
            LogTime = now.ToString("HH:mm:ss.fff");
        }

        public string Message { get; private set; }

        public string LogDate { get; private set; }

        public string LogTime { get; private set; }
    }
}
