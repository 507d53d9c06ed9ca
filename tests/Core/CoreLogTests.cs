/*
 * Checks that each log provider drops messages below its level. The test swaps the global
 * Log.Provider, Console.Out and a Trace listener, and restores all three in finally, because they
 * are process-wide state that other tests use.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VALMEBEX.Tests.Core
{
	public class CoreLogTests
	{
		/// <summary>
		/// Both Log overloads go to WriteLine, so the level and the exception are dropped and only
		/// message text is kept.
		/// </summary>
		private class ListProvider : LogProvider
		{
			public string Text = "";
			public override void WriteLine(string text) { Text += text + "\n"; }
			protected override void Log(LogLevel level, string message) { WriteLine(message); }
			protected override void Log(LogLevel level, string message, Exception ex) { WriteLine(message); }
		}

		private static void LogAll()
		{
			Log.Debug("d-msg");
			Log.InfoFormat("{0}-msg", "i");
			Log.Warn("w-msg");
			Log.Error("e-msg", new Exception("boom"));
		}

		[Fact]
		public void ProvidersHonourTheLevel()
		{
			// The static provider is saved so it can be put back after the test.
			LogProvider previous = Log.Provider;
			TextWriter console = Console.Out;
			StringWriter consoleText = new StringWriter();
			StringWriter debugText = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(debugText);
			Trace.Listeners.Add(listener);
			try
			{
				// At Info, the debug line is dropped and info, warn and error are kept; the
				// exception's message "boom" is written too.
				TextLogProvider text = new TextLogProvider(LogLevel.Info);
				Log.Provider = text;
				LogAll();
				Assert.DoesNotContain("d-msg", text.Text);
				Assert.Contains("INFO ", text.Text);
				Assert.Contains("i-msg", text.Text);
				Assert.Contains("boom", text.Text);

				Console.SetOut(consoleText);
				Log.Provider = new ConsoleLogProvider(LogLevel.Warn) { Colorize = false };
				LogAll();
				Assert.DoesNotContain("i-msg", consoleText.ToString());
				Assert.Contains("WARN  ", consoleText.ToString());
				Assert.Contains("e-msg", consoleText.ToString());

				Log.Provider = new DebugLogProvider(LogLevel.Error);
				Assert.False(Log.IsWarnEnabled);
				LogAll();
				// Flush pushes the listener's buffered output into debugText before it is read.
				listener.Flush();
				Assert.DoesNotContain("w-msg", debugText.ToString());
				Assert.Contains("ERROR", debugText.ToString());
				Assert.Contains("boom", debugText.ToString());

				// A provider whose level was never set logs everything.
				ListProvider list = new ListProvider();
				Log.Provider = list;
				LogAll();
				Assert.Contains("d-msg", list.Text);
			}
			finally
			{
				Console.SetOut(console);
				Trace.Listeners.Remove(listener);
				Log.Provider = previous;
			}
		}
	}
}
