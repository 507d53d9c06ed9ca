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

        public bool IsLogEnabled(LogLevel level)
        {
            return level != LogLevel.None && level >= Provider.Level;
        }

        public bool IsVerboseEnabled { get { return IsLogEnabled(LogLevel.Debug); } }
        public bool IsDebugEnabled { get { return IsLogEnabled(LogLevel.Debug); } }

        void Write(LogLevel level, string message, Exception ex)
        {
            if (!IsLogEnabled(level))
            {
                return;
            }
            string text = string.Format("[{0}] {1}", Tag, message);
            LogProvider provider = Provider;
            switch (level)
            {
                case LogLevel.Debug:
                    if (ex == null) provider.Debug(text); else provider.Debug(text, ex);
                    break;
                case LogLevel.Warn:
                    if (ex == null) provider.Warn(text); else provider.Warn(text, ex);
                    break;
                default:
                    if (ex == null) provider.Error(text); else provider.Error(text, ex);
                    break;
            }
        }

        public void Verbose(string message) { Write(LogLevel.Debug, message, null); }
        public void Debug(string message) { Write(LogLevel.Debug, message, null); }
        public void Debug(string message, Exception ex) { Write(LogLevel.Debug, message, ex); }
        public void Warn(string message) { Write(LogLevel.Warn, message, null); }
        public void Warn(string message, Exception ex) { Write(LogLevel.Warn, message, ex); }
        public void Error(string message) { Write(LogLevel.Error, message, null); }
        public void Error(string message, Exception ex) { Write(LogLevel.Error, message, ex); }
    }
}
}
