namespace VALMEBEX.IceLink.WebSync
{
    /// <summary>
    /// Called when reacting to a user join event to determine whether or not an offer/answer should be created.
    /// </summary>
    /// <remarks>
    /// This will be called regardless of whether the local client is creating an answer or not.
    /// </remarks>
    /// <param name="args">The should link arguments.</param>
    /// <returns>True if an offer/answer should be created, false otherwise.</returns>
    public delegate bool ShouldLinkCallback(ShouldLinkArgs args);
}
