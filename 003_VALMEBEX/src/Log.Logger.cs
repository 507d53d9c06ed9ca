namespace VALMEBEX
{
using System;

public partial class Log
{
    /// <summary>
    /// A logger whose entries carry the full name of <paramref name="type" /> as their tag.
    /// </summary>
    public static ILog GetLogger(Type type)
    {
        return new Logger(type.FullName);
    }

    /// <summary>
    /// A logger whose entries carry <paramref name="tag" />.
    /// </summary>
    public static ILog GetLogger(string tag)
    {
        return new Logger(tag);
    }

    /// <summary>
    /// Writes tagged entries through the current <see cref="Log.Provider" /> (read at each call, so
    /// a provider assigned later is used). Verbose entries are written at debug level, the core's lowest.
    /// </summary>
    class Logger : ILog
    {
        public string Tag { get; private set; }

        public Logger(string tag)
        {
            Tag = tag;
        }

        public void Flush()
        {
        }

        public bool IsLogEnabled(LogLevel level)
        {
            return level != LogLevel.None && level >= Provider.Level;
        }

        public bool IsVerboseEnabled { get { return IsLogEnabled(LogLevel.Debug); } }
        public bool IsDebugEnabled { get { return IsLogEnabled(LogLevel.Debug); } }
        public bool IsInfoEnabled { get { return IsLogEnabled(LogLevel.Info); } }
        public bool IsWarnEnabled { get { return IsLogEnabled(LogLevel.Warn); } }
        public bool IsErrorEnabled { get { return IsLogEnabled(LogLevel.Error); } }
        public bool IsFatalEnabled { get { return IsLogEnabled(LogLevel.Fatal); } }

        public void Log(LogEvent logEvent)
        {
            Write(logEvent.Level, logEvent.Scope, logEvent.Message, logEvent.Exception);
        }

        public void Log(string message) { Write(LogLevel.Info, null, message, null); }
        public void Log(string scope, string message) { Write(LogLevel.Info, scope, message, null); }

        void Write(LogLevel level, string scope, string message, Exception ex)
        {
            if (!IsLogEnabled(level))
            {
                return;
            }
            string text = scope == null ? string.Format("[{0}] {1}", Tag, message) : string.Format("[{0}] [{1}] {2}", Tag, scope, message);
            LogProvider provider = Provider;
            switch (level)
            {
                case LogLevel.Debug:
                    if (ex == null) provider.Debug(text); else provider.Debug(text, ex);
                    break;
                case LogLevel.Info:
                    if (ex == null) provider.Info(text); else provider.Info(text, ex);
                    break;
                case LogLevel.Warn:
                    if (ex == null) provider.Warn(text); else provider.Warn(text, ex);
                    break;
                case LogLevel.Error:
                    if (ex == null) provider.Error(text); else provider.Error(text, ex);
                    break;
                default:
                    if (ex == null) provider.Fatal(text); else provider.Fatal(text, ex);
                    break;
            }
        }

        public void Verbose(string message) { Write(LogLevel.Debug, null, message, null); }
        public void Verbose(string scope, string message) { Write(LogLevel.Debug, scope, message, null); }
        public void Verbose(string message, Exception ex) { Write(LogLevel.Debug, null, message, ex); }
        public void Verbose(string scope, string message, Exception ex) { Write(LogLevel.Debug, scope, message, ex); }
        public void Debug(string message) { Write(LogLevel.Debug, null, message, null); }
        public void Debug(string scope, string message) { Write(LogLevel.Debug, scope, message, null); }
        public void Debug(string message, Exception ex) { Write(LogLevel.Debug, null, message, ex); }
        public void Debug(string scope, string message, Exception ex) { Write(LogLevel.Debug, scope, message, ex); }
        public void Info(string message) { Write(LogLevel.Info, null, message, null); }
        public void Info(string scope, string message) { Write(LogLevel.Info, scope, message, null); }
        public void Info(string message, Exception ex) { Write(LogLevel.Info, null, message, ex); }
        public void Info(string scope, string message, Exception ex) { Write(LogLevel.Info, scope, message, ex); }
        public void Warn(string message) { Write(LogLevel.Warn, null, message, null); }
        public void Warn(string scope, string message) { Write(LogLevel.Warn, scope, message, null); }
        public void Warn(string message, Exception ex) { Write(LogLevel.Warn, null, message, ex); }
        public void Warn(string scope, string message, Exception ex) { Write(LogLevel.Warn, scope, message, ex); }
        public void Error(string message) { Write(LogLevel.Error, null, message, null); }
        public void Error(string scope, string message) { Write(LogLevel.Error, scope, message, null); }
        public void Error(string message, Exception ex) { Write(LogLevel.Error, null, message, ex); }
        public void Error(string scope, string message, Exception ex) { Write(LogLevel.Error, scope, message, ex); }
        public void Fatal(string message) { Write(LogLevel.Fatal, null, message, null); }
        public void Fatal(string scope, string message) { Write(LogLevel.Fatal, scope, message, null); }
        public void Fatal(string message, Exception ex) { Write(LogLevel.Fatal, null, message, ex); }
        public void Fatal(string scope, string message, Exception ex) { Write(LogLevel.Fatal, scope, message, ex); }
    }
}
}
