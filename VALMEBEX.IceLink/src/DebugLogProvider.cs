using System.Diagnostics;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Provides debug logging to Android Debug Monitor (DDMS) Log message stream.
	/// </summary>
	/// <remarks>
	/// Because excessive use of Android System.Diagnostics.Debug can cause dropped frames, consider using
	///	the FileLogProvider or pure NullLogProvider for production code.
	/// </remarks>
	public class DebugLogProvider :
		LogProvider
	{
		/// <summary>
		/// Performs the log.
		/// </summary>
		/// <param name="logEvent">The log event.</param>
		protected override void DoLog(LogEvent logEvent)
		{
			// Each event is formatted by GenerateLogLine and written as one debug line; how often
			// this runs depends on the Level filter in LogProvider.
			System.Diagnostics.Debug.WriteLine(GenerateLogLine(logEvent));
		}

		/// <summary>
		/// Initializes a new DebugLogProvider instance.
		/// </summary>
		public DebugLogProvider()
		{
		}

		/// <summary>
		/// Initializes a new DebugLogProvider instance.
		/// </summary>
		/// <param name="level">The level.</param>
		public DebugLogProvider(LogLevel level)
		{
			// Only this constructor sets Level; the parameterless one leaves whatever default
			// LogProvider has.
			Level = level;
		}
	}
}
