namespace VALMEBEX {
    /// <summary>
    /// A tagged logger; Log.GetLogger hands one out that writes through the core log provider.
    /// (Moved here from VALMEBEX.IceLink.Interfaces.cs, so the core Log can return it.)
    /// </summary>
    public interface ILog {
        void Verbose(string message);
        void Debug(string message);
        void Debug(string message, System.Exception ex);
        void Warn(string message);
        void Warn(string message, System.Exception ex);
        void Error(string message);
        void Error(string message, System.Exception ex);
        bool IsVerboseEnabled { get; }
        bool IsDebugEnabled { get; }
    }
}
