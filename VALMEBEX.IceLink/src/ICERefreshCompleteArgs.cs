namespace VALMEBEX.IceLink {
    /// <summary>
    /// Arguments for complete refreshes (internal).
    /// </summary>
    internal class ICERefreshCompleteArgs : Dynamic {
    }
}
