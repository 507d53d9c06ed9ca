namespace VALMEBEX
{
using System;

/// <summary>
/// Automatically assumes NullLogger, transform to library-specific Log class
/// </summary>
public partial class Log
{
    /// <summary>
    /// Created lazily on first read, so a provider assigned before any logging call replaces the
    /// default without one ever being built.
    /// </summary>
    static LogProvider _Provider;
    public static LogProvider Provider
    {
        get
        {
            // No lock guards this check, so two threads reading at once may each build a default;
            // both are null loggers, so either result serves.
            if (_Provider == null) _Provider = GetDefault();
            return _Provider;
        }
        set
        {
            // Assigning null restores the default rather than storing null, which keeps every
            // forwarding call below free of null checks.
            if (value == null) value = GetDefault();
            _Provider = value;
        }
    }

    /// <summary>
    /// The default discards all output, so nothing is written until a caller assigns a real
    /// provider.
    /// </summary>
    static LogProvider GetDefault()
    {
        return new NullLogProvider();
    }

    /// <summary>
    /// Gets a value indicating whether debug logging is enabled.
    /// </summary>
    public static bool IsDebugEnabled
    {
        get
        {
            // Each flag is read from the current provider on every call, so swapping the provider
            // changes the answer at once.
            return Provider.IsDebugEnabled;
        }
    }

    /// <summary>
    /// Gets a value indicating whether info logging is enabled.
    /// </summary>
    public static bool IsInfoEnabled
    {
        get
        {
            return Provider.IsInfoEnabled;
        }
    }

    /// <summary>
    /// Gets a value indicating whether warn logging is enabled.
    /// </summary>
    public static bool IsWarnEnabled
    {
        get
        {
            return Provider.IsWarnEnabled;
        }
    }

    /// <summary>
    /// Gets a value indicating whether error logging is enabled.
    /// </summary>
    public static bool IsErrorEnabled
    {
        get
        {
            return Provider.IsErrorEnabled;
        }
    }

    /// <summary>
    /// Gets a value indicating whether fatal error logging is enabled.
    /// </summary>
    public static bool IsFatalEnabled
    {
        get
        {
            return Provider.IsFatalEnabled;
        }
    }

    #region Public Static Methods

    public static void Debug(string message)
    {
        Provider.Debug(message);
    }

    public static void Info(string message)
    {
        Provider.Info(message);
    }

    public static void Warn(string message)
    {
        Provider.Warn(message);
    }

    public static void Error(string message)
    {
        Provider.Error(message);
    }

    public static void Fatal(string message)
    {
        Provider.Fatal(message);
    }

    public static void Debug(string message, Exception ex)
    {
        Provider.Debug(message, ex);
    }

    public static void Info(string message, Exception ex)
    {
        Provider.Info(message, ex);
    }

    public static void Warn(string message, Exception ex)
    {
        Provider.Warn(message, ex);
    }

    public static void Error(string message, Exception ex)
    {
        Provider.Error(message, ex);
    }

    public static void Fatal(string message, Exception ex)
    {
        Provider.Fatal(message, ex);
    }

    public static void DebugFormat(string format, params string[] args)
    {
        Provider.DebugFormat(format, args);
    }

    public static void InfoFormat(string format, params string[] args)
    {
        Provider.InfoFormat(format, args);
    }

    public static void WarnFormat(string format, params string[] args)
    {
        Provider.WarnFormat(format, args);
    }

    public static void ErrorFormat(string format, params string[] args)
    {
        Provider.ErrorFormat(format, args);
    }

    public static void FatalFormat(string format, params string[] args)
    {
        Provider.FatalFormat(format, args);
    }

    public static void WriteLine(string text)
    {
        Provider.WriteLine(text);
    }

    /// <summary>
    /// Unlike the single-argument overload, this one sends the text to the provider's formatting
    /// path, so braces in it are treated as placeholders.
    /// </summary>
    public static void WriteLine(string format, params string[] args)
    {
        Provider.FormatAndWriteLine(format, args);
    }

    #endregion
}
}
