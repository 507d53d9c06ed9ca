/*
 * Fixed integer identifiers for four SRTP protection profiles, exposed as static read-only
 * properties; the class holds no state and its constructor does nothing.
 */
namespace VALMEBEX.IceLink
{
    internal class SRTPProtectionProfile
    {
        public SRTPProtectionProfile()
        {
        }

        #region Profiles

        public static int SRTP_AES128_CM_HMAC_SHA1_80
        {
            get { return 1; }
        }

        public static int SRTP_AES128_CM_HMAC_SHA1_32
        {
            get { return 2; }
        }

        public static int SRTP_NULL_HMAC_SHA1_80
        {
            get { return 5; }
        }

        public static int SRTP_NULL_HMAC_SHA1_32
        {
            get { return 6; }
        }

        #endregion
    }
}
