namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a block cipher.
    /// </summary>
    internal class BlockCipher
    {
    }
}
