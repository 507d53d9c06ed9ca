namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Builds a STUN exception from the values given in its creation args.
    /// </summary>
    internal delegate STUNException STUNExceptionCreationDelegate(STUNExceptionCreationArgs e);
}
