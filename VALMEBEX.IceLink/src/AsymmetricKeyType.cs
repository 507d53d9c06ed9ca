namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The asymmetric key algorithms.
    /// </summary>
    public enum AsymmetricKeyType
    {
        Rsa = 1,
        Ecdsa = 2,
    }
}
