namespace VALMEBEX.IceLink {
    /// <summary>
    /// Arguments for successful refreshes (internal).
    /// </summary>
    internal class ICERefreshSuccessArgs : Dynamic {
    }
}
