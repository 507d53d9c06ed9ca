using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A log provider that writes to a file.
    /// </summary>
    public class RotatingFileLogProvider : LogProvider
    {
        /// <summary>
        /// Gets the full path to the log directory.
        /// </summary>
        public string LogDirectory
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of days to keep log files (-1 for unlimited).
        /// </summary>
        public int DaysToKeep
        {
            get;
            private set;
        }

        private Timer _writeTimer;
        private AtomicMutex _writeLock;
        private ConcurrentQueue<string> _queue;

        /// <summary>
        /// Constructs an instance from an existing log directory.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="logDirectory">The full path to the log directory.</param>
        /// <param name="daysToKeep">The number of days to keep log files (-1 for unlimited).</param>
        public RotatingFileLogProvider(LogLevel level, string logDirectory, int daysToKeep)
        {
            Level = level;
            LogDirectory = logDirectory;
            DaysToKeep = daysToKeep;
            if (!Directory.Exists(LogDirectory))
            {
                Directory.CreateDirectory(LogDirectory);
            }

            // Lines are only queued by DoLog and flushed here once a second, so logging callers
            // never wait on file IO.
            _writeTimer = new Timer(WriteTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            _writeLock = new AtomicMutex();
            _queue = new ConcurrentQueue<string>();
        }

        /// <summary>
        /// Constructs an instance from an existing log directory.
        /// </summary>
        /// <param name="logDirectory">The full path to the log directory.</param>
        /// <param name="daysToKeep">The number of days to keep log files (-1 for unlimited).</param>
        public RotatingFileLogProvider(string logDirectory, int daysToKeep)
            : this(LogLevel.Info, logDirectory, daysToKeep)
        {
        }

        /// <summary>
        /// Constructs an instance from an existing log directory.
        /// </summary>
        /// <param name="logDirectory">The full path to the log directory.</param>
        public RotatingFileLogProvider(string logDirectory)
            : this(logDirectory, -1)
        {
        }

        /// <summary>
        /// Do the log.
        /// </summary>
        /// <param name="logEvent">The log event.</param>
        protected override void DoLog(LogEvent logEvent)
        {
            var logString = GenerateLogLine(logEvent);
            _queue.Enqueue(logString);
        }

        private void WriteTick(object o)
        {
            // If the previous tick is still writing, this tick is skipped; queued lines stay for
            // the next one.
            if (!_writeLock.TryLock())
            {
                return;
            }

            try
            {
                // get path
                var logPath = String.Format("{0}/{1}.log", LogDirectory, DateTime.Now.ToString("yyyy-MM-dd"));

                // create file if needed
                var fileExists = File.Exists(logPath);
                // A missing file means either the first write or a new day, which is when old
                // files are cleaned up.
                if (!fileExists)
                {
                    // re-check directory (synchronous call)
                    if (!Directory.Exists(LogDirectory))
                    {
                        Directory.CreateDirectory(LogDirectory);
                    }
                    // do log maintenance (async call)
                    else
                    {
                        // Cleanup runs on another thread so deleting files does not delay this
                        // write.
                        ManagedThread.Dispatch(new Action0(() =>
                        {
                            Maintenance();
                        }));
                    }
                }

                // dequeue the log events queued so far
                var logLineCount = _queue.Count;
                var logLines = new List<string>(logLineCount);
                string logLine;
                while (logLineCount > 0 && _queue.TryDequeue(out logLine))
                {
                    logLines.Add(logLine);
                    logLineCount--;
                }

                // write log lines
                if (logLines.Count > 0)
                {
                    try
                    {
                        File.AppendAllLines(logPath, logLines);
                    }
                    catch // tolerate IO failure
                    {
                    }
                }
            }
            finally
            {
                // Released in finally so an exception cannot leave later ticks skipping forever.
                _writeLock.Release();
            }
        }

        private void Maintenance()
        {
            try
            {
                // enumerate log files
                var logFiles = Directory.GetFiles(LogDirectory);

                // check if logs shouldn't be removed
                if (DaysToKeep < 0)
                {
                    return;
                }

                // determine log files to remove and remove them
                var cutOff = DateTime.Now.AddDays(-DaysToKeep);
                // Every file in the directory is considered, not only .log files, and age comes
                // from creation time, not the date in the name.
                var logsToRemove = logFiles.Select(f => new { Path = f, CreationDate = File.GetCreationTime(f) }).Where(f => f.CreationDate < cutOff);
                foreach (var logToRemove in logsToRemove)
                {
                    File.Delete(logToRemove.Path);
                }
            }
            catch // tolerate IO failure
            {
            }
        }
    }
}
