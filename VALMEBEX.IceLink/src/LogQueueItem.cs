/*
 * Holds one log entry's timestamp, tag, level, message and exception, all set by the constructor
 * but still writable afterwards.
 */
using System;

namespace VALMEBEX.IceLink
{
    class LogQueueItem
    {
        public DateTime TimeStamp { get; set; }
        public LogLevel LogLevel { get; set; }
        public string Message { get; set; }
        public string Tag { get; set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// Parameters take the tag before the level, unlike the property order.
        /// </summary>
        public LogQueueItem(DateTime timestamp, string tag, LogLevel level, string msg, Exception ex)
        {
            TimeStamp = timestamp;
            Tag = tag;
            LogLevel = level;
            Message = msg;
            Exception = ex;
        }
    }
}
