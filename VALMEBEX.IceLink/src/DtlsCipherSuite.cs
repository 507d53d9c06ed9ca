namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The DTLS cipher suites that the DTLS client and server offer.
    /// </summary>
    public enum DtlsCipherSuite
    {
        RsaAes128Sha = 1,
        EcdheRsaAes128Sha = 2,
        EcdheEcdsaAes128Sha = 3,
        RsaAes128GcmSha256 = 4,
        EcdheRsaAes128GcmSha256 = 5,
        EcdheEcdsaAes128GcmSha256 = 6,
        RsaAes128CbcSha256 = 7,
        EcdheRsaAes128CbcSha256 = 8,
        EcdheEcdsaAes128CbcSha256 = 9,
    }
}
