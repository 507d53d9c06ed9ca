using System;
using System.Runtime.Serialization.Json;

namespace VALMEBEX
{
  public class DebugLogProvider : LogProvider
  {
    public DebugLogProvider()
      : this(LogLevel.Warn)
    {
    }

    public DebugLogProvider(LogLevel level)
    {
      Level = level;
    }

    /// <summary>
    /// Writes to the debug output (the trace listeners); Trace rather than Debug, so a release build writes too.
    /// </summary>
    public override void WriteLine(string text)
    {
      System.Diagnostics.Trace.WriteLine(text);
    }

    protected override void Log(LogLevel level, string message, Exception ex)
    {
      // The exception is formatted with its ToString on a new line; a null exception leaves that
      // line empty.
      Log(level, String.Format("{0}\n{1}", message, ex));
    }

    protected override void Log(LogLevel level, string message)
    {
      // Prefixes the message with the level text from LogProvider.GetPrefix.
      string text = String.Format("{0} {1}", LogProvider.GetPrefix(level, true), message);
      WriteLine(text);
    }
  } //Class.
}
