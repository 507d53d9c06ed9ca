using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Encapsulates a console log provider.
    /// </summary>
    public class ConsoleLogProvider : LogProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleLogProvider" /> class.
        /// </summary>
        public ConsoleLogProvider()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleLogProvider" /> class.
        /// </summary>
        /// <param name="level">The log level.</param>
        public ConsoleLogProvider(LogLevel level)
        {
            // The parameterless constructor leaves Level at the LogProvider default.
            Level = level;
        }

        protected override void DoLog(LogEvent logEvent)
        {
            // Each event is written as one line to standard output. On Android that output may not
            // show up in the device log.
            System.Console.WriteLine(GenerateLogLine(logEvent));
        }
    }
}
