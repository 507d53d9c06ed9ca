namespace VALMEBEX.IceLink {
    /// <summary>
    /// Arguments for link SCTP packets received.
    /// </summary>
    public class StreamLinkReceiveSCTPArgs : LinkReceiveSCTPArgs {
    }
}
