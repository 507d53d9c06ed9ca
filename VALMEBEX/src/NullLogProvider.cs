/*
 * Discards all log output, because every override has an empty body.
 */
using System;

namespace VALMEBEX
{
    public class NullLogProvider : LogProvider
    {
        public override void WriteLine(string text)
        {
        }

        protected override void Log(LogLevel level, string message)
		{
		}

        protected override void Log(LogLevel level, string message, Exception ex)
        {
        }
    }
}
