namespace VALMEBEX
{
using System;

/// <summary>
/// One log entry handed to <see cref="ILog.Log(LogEvent)" />.
/// </summary>
public class LogEvent
{
    /// <summary>
    /// The level.
    /// </summary>
    public LogLevel Level { get; set; }

    /// <summary>
    /// The scope (for example a connection ID), or null.
    /// </summary>
    public string Scope { get; set; }

    /// <summary>
    /// The message.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// The exception, or null.
    /// </summary>
    public Exception Exception { get; set; }
}
}
