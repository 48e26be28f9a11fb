/*
 * Holds one log line's text and the local time it was made; neither changes after construction.
 */
using System;

namespace ALVEZO.Update
{
    public class LogMessage
    {
        public LogMessage(string message)
        {
            this.Time = DateTime.Now;
            this.Message = message;
        }

        public DateTime Time { get; private set; }
        public string Message { get; private set; }
    }
}
