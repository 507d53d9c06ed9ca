namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a prompt encryption key.
    /// </summary>
    public class PromptEncryptionKey : EncryptionKey
    {
        /// <summary>
        /// Method and value string.
        /// </summary>
        /// <returns>The method and value string.</returns>
        internal override string GetMethodAndValue()
        {
            // "prompt" carries no key value, so only the method is written.
            return "prompt";
        }
    }
}
