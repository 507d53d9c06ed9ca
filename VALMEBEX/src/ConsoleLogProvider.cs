/*
 * Writes log lines to standard output, each made of a level tag, a UTC timestamp and the message,
 * and colors them by level when Colorize is on. The base class filters by Level before calling
 * Log, so only enabled entries arrive here. The parameterless constructor starts at Warn instead
 * of the base default of Debug.
 */
using System;

namespace VALMEBEX
{
	public class ConsoleLogProvider : LogProvider
	{
		public ConsoleLogProvider() : this(LogLevel.Warn)
		{
		}

		/// <summary>
		/// Every colored write takes this lock, so one thread's color change, line and reset cannot
		/// interleave with another thread's.
		/// </summary>
		private object ConsoleLock = new object();

		private bool _Colorize = true;
		public bool Colorize
		{
			get
			{
				return _Colorize;
			}
			set
			{
				_Colorize = value;
			}
		}

		public ConsoleLogProvider(LogLevel level)
		{
			Level = level;
		}

		public override void WriteLine(string text)
		{
			Console.WriteLine(text);
		}

		protected override void Log(LogLevel level, string message, Exception ex)
		{
			// Puts the exception's text on the line after the message, then takes the same path as
			// a plain message.
			Log(level, string.Format("{0}\n{1}", message, ex));
		}

		protected override void Log(LogLevel level, string message)
		{
			const bool SHOW_TIMESTAMP = true;

			string line = string.Format("{0} {1}", GetPrefix(level, SHOW_TIMESTAMP), message);

			if (Colorize)
			{
				lock (ConsoleLock)
				{
					Console.BackgroundColor = GetBackgroundColor(level);
					Console.ForegroundColor = GetForegroundColor(level);
					WriteLine(line);
					Console.ResetColor();
				}
			}
			else
			{
				WriteLine(line);
			}
		}

		private ConsoleColor GetBackgroundColor(LogLevel level)
		{
			switch (level)
			{
			case LogLevel.Debug:
				return ConsoleColor.Black;
			case LogLevel.Info:
				return ConsoleColor.Black;
			case LogLevel.Warn:
				return ConsoleColor.Black;
			case LogLevel.Error:
				return ConsoleColor.Black;
			case LogLevel.Fatal:
				// Fatal is the only level with a red background; every other level keeps black.
				return ConsoleColor.Red;
			default:
				return ConsoleColor.Black;
			}
		}

		private ConsoleColor GetForegroundColor(LogLevel level)
		{
			switch (level)
			{
			case LogLevel.Debug:
				return ConsoleColor.Green;
			case LogLevel.Info:
				return ConsoleColor.White;
			case LogLevel.Warn:
				return ConsoleColor.Yellow;
			case LogLevel.Error:
				return ConsoleColor.Red;
			case LogLevel.Fatal:
				return ConsoleColor.White;
			default:
				return ConsoleColor.White;
			}
		}
	}
}
