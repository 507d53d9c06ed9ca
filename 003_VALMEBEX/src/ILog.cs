namespace VALMEBEX {
    /// <summary>
    /// A tagged logger; Log.GetLogger hands one out that writes through the core log provider.
    /// (Moved here from VALMEBEX.IceLink.Interfaces.cs, so the core Log can return it.)
    /// </summary>
    public interface ILog {
        string Tag { get; }
        void Flush();
        void Verbose(string message);
        void Verbose(string scope, string message);
        void Verbose(string message, System.Exception ex);
        void Verbose(string scope, string message, System.Exception ex);
        void Debug(string message);
        void Debug(string scope, string message);
        void Debug(string message, System.Exception ex);
        void Debug(string scope, string message, System.Exception ex);
        void Info(string message);
        void Info(string scope, string message);
        void Info(string message, System.Exception ex);
        void Info(string scope, string message, System.Exception ex);
        void Warn(string message);
        void Warn(string scope, string message);
        void Warn(string message, System.Exception ex);
        void Warn(string scope, string message, System.Exception ex);
        void Error(string message);
        void Error(string scope, string message);
        void Error(string message, System.Exception ex);
        void Error(string scope, string message, System.Exception ex);
        void Fatal(string message);
        void Fatal(string scope, string message);
        void Fatal(string message, System.Exception ex);
        void Fatal(string scope, string message, System.Exception ex);
        void Log(LogEvent logEvent);
        void Log(string message);
        void Log(string scope, string message);
        /// <summary>
        /// Takes a single LogLevel so callers can skip building an expensive message; the six
        /// IsXxxEnabled properties answer the same question for one fixed level each.
        /// </summary>
        bool IsLogEnabled(LogLevel level);
        bool IsVerboseEnabled { get; }
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }
    }
}
