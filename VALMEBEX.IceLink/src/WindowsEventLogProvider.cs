using System;
using System.Diagnostics;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A log provider that writes to the Windows event log.
    /// </summary>
    public class WindowsEventLogProvider : LogProvider
    {
        /// <summary>
        /// Gets or sets the log source name.
        /// </summary>
        public String Source
        {
            get;
            set;
        }

        private static String DefaultSource
        {
            get
            {
                return "IceLink";
            }
        }

        /// <summary>
        /// Constructs an instance with the default log level (INFO).
        /// </summary>
        public WindowsEventLogProvider()
            : this(LogLevel.Info)
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        /// <param name="level">The log level.</param>
        public WindowsEventLogProvider(LogLevel level)
            : this(level, DefaultSource)
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="source">The log source.</param>
        public WindowsEventLogProvider(LogLevel level, String source)
        {
            Level = level;
            Source = source;
        }

        /// <summary>
        /// Do the log.
        /// </summary>
        /// <param name="logEvent">The log event.</param>
        protected override void DoLog(LogEvent logEvent)
        {
            var logString = GenerateLogLine(logEvent);
            // Information is the fallback for any level not listed below.
            var logLevel = EventLogEntryType.Information;
            switch (logEvent.Level)
            {
            // The event log has no verbose or debug types, so these map to Information.
            case LogLevel.Verbose:
                logLevel = EventLogEntryType.Information;
                break;
            case LogLevel.Debug:
                logLevel = EventLogEntryType.Information;
                break;
            case LogLevel.Info:
                logLevel = EventLogEntryType.Information;
                break;
            case LogLevel.Warn:
                logLevel = EventLogEntryType.Warning;
                break;
            case LogLevel.Error:
                logLevel = EventLogEntryType.Error;
                break;
            // Fatal has no stronger event log type, so it maps to Error.
            case LogLevel.Fatal:
                logLevel = EventLogEntryType.Error;
                break;
            }
            // A null Source falls back to the default name; the event source must be registered or
            // allowed to be created for this call to succeed.
            EventLog.WriteEntry(Source ?? DefaultSource, logString, logLevel);
        }
    }
}
