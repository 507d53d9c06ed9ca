/*
 * Supplies the level filtering and message formatting shared by log outputs; subclasses implement
 * the two Log overloads and WriteLine. Each public Debug-to-Fatal call goes through _Log, which
 * drops messages below Level and swallows any exception the subclass throws. As a result, a
 * failing output does not throw into the code that logged. The Format variants build the text with
 * string.Format first. The static prefix helpers supply the level tag and timestamp that a
 * subclass can put in front of each line.
 */
using System;

namespace VALMEBEX
{
	public abstract class LogProvider
	{
		public LogLevel Level
		{
			get;
			set;
		}

		public LogProvider()
		{
			// Debug is the lowest level, so a new provider logs everything until Level is raised.
			Level = LogLevel.Debug;
		}

		/// <summary>
		/// Compares the underlying enum values. With Level set to Warn, Warn and any level with a
		/// higher value pass, and lower ones are dropped before Log is reached.
		/// </summary>
		protected bool IsEnabled(LogLevel level)
		{
			return (level >= Level);
		}

		public bool IsDebugEnabled
		{
			get
			{
				return IsEnabled(LogLevel.Debug);
			}
			private set
			{
			}
		}

		public bool IsInfoEnabled
		{
			get
			{
				return IsEnabled(LogLevel.Info);
			}
			private set
			{
			}
		}

		public bool IsWarnEnabled
		{
			get
			{
				return IsEnabled(LogLevel.Warn);
			}
			private set
			{
			}
		}

		public bool IsErrorEnabled
		{
			get
			{
				return IsEnabled(LogLevel.Error);
			}
			private set
			{
			}
		}

		public bool IsFatalEnabled
		{
			get
			{
				return IsEnabled(LogLevel.Fatal);
			}
			private set
			{
			}
		}

		private void _Log(LogLevel level, string message)
		{
			if (IsEnabled(level))
			{
				// Code that only wanted to log must not fail because the output did, so any
				// exception from the subclass is discarded.
				try
				{
					Log(level, message);
				}
				catch
				{
				}
			}
		}

		private void _Log(LogLevel level, string message, Exception ex)
		{
			if (IsEnabled(level))
			{
				try
				{
					Log(level, message, ex);
				}
				catch
				{
				}
			}
		}

		protected abstract void Log(LogLevel level, string message);

		protected abstract void Log(LogLevel level, string message, Exception ex);

		public abstract void WriteLine(string text);

		public void Debug(string message)
		{
			_Log(LogLevel.Debug, message);
		}

		public void Info(string message)
		{
			_Log(LogLevel.Info, message);
		}

		public void Warn(string message)
		{
			_Log(LogLevel.Warn, message);
		}

		public void Error(string message)
		{
			_Log(LogLevel.Error, message);
		}

		public void Fatal(string message)
		{
			_Log(LogLevel.Fatal, message);
		}

		public void Debug(string message, Exception ex)
		{
			_Log(LogLevel.Debug, message, ex);
		}

		public void Info(string message, Exception ex)
		{
			_Log(LogLevel.Info, message, ex);
		}

		public void Warn(string message, Exception ex)
		{
			_Log(LogLevel.Warn, message, ex);
		}

		public void Error(string message, Exception ex)
		{
			_Log(LogLevel.Error, message, ex);
		}

		public void Fatal(string message, Exception ex)
		{
			_Log(LogLevel.Fatal, message, ex);
		}

		public void DebugFormat(string format, params string[] args)
		{
			// A format string that does not match its arguments, such as "{1}" with a single
			// argument, throws FormatException here, and the message is silently dropped.
			try
			{
				Debug(string.Format(format, (object[])args));
			}
			catch
			{
			}
		}

		public void InfoFormat(string format, params string[] args)
		{
			try
			{
				Info(string.Format(format, (object[]) args));
			}
			catch
			{
			}
		}

		public void WarnFormat(string format, params string[] args)
		{
			try
			{
				Warn(string.Format(format, (object[]) args));
			}
			catch
			{
			}
		}

		public void ErrorFormat(string format, params string[] args)
		{
			try
			{
				Error(string.Format(format, (object[]) args));
			}
			catch
			{
			}
		}

		public void FatalFormat(string format, params string[] args)
		{
			try
			{
				Fatal(string.Format(format, (object[]) args));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Creates a prefix for a log entry.
		/// </summary>
		public static string GetPrefix(LogLevel level, bool includeTimestamp)
		{
			// With a timestamp, the result is the five-character level tag, a space, and then the
			// UTC time from GetPrefixTimestamp.
			string prefix = GetPrefixLevel(level);
			if (includeTimestamp)
				prefix = string.Format("{0} {1}", prefix, GetPrefixTimestamp(DateTime.UtcNow));
			return prefix;
		}

		public static string GetPrefixLevel(LogLevel level)
		{
			// Every tag is exactly five characters, padded with a trailing space where needed, so
			// the text after the prefix lines up in a column. Unknown values give "?????".
			switch (level)
			{
			case LogLevel.None:
				return "NONE ";
			case LogLevel.Debug:
				return "DEBUG";
			case LogLevel.Info:
				return "INFO ";
			case LogLevel.Warn:
				return "WARN ";
			case LogLevel.Error:
				return "ERROR";
			case LogLevel.Fatal:
				return "FATAL";
			default:
				return "?????";
			}
		}

		public static string GetPrefixTimestamp(DateTime timestamp)
		{
			string year = timestamp.Year.ToString();
			string month = timestamp.Month.ToString();
			string day = timestamp.Day.ToString();
			string hour = timestamp.Hour.ToString();
			string minute = timestamp.Minute.ToString();
			string second = timestamp.Second.ToString();
			// Left-pads each part with zeros, so hour 7 and minute 5 become "07" and "05". The
			// result has the shape yyyy/MM/dd-HH:mm:ss.
			while (year.Length < 4)
				year = "0" + year;
			while (month.Length < 2)
				month = "0" + month;
			while (day.Length < 2)
				day = "0" + day;
			while (hour.Length < 2)
				hour = "0" + hour;
			while (minute.Length < 2)
				minute = "0" + minute;
			while (second.Length < 2)
				second = "0" + second;

			return string.Format("{0}/{1}/{2}-{3}:{4}:{5}", year, month, day, hour, minute, second);
		}

		/// <summary>
		/// Goes straight to WriteLine with no level check, so the output appears whatever Level is
		/// set to. Format errors are swallowed.
		/// </summary>
		public void FormatAndWriteLine(string format, params string[] args)
		{
			try
			{
				WriteLine(string.Format(format, (object[]) args));
			}
			catch
			{
			}
		}
	}
}
