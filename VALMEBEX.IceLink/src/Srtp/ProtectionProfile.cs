/*
 * Names the four supported SRTP protection profiles as strings and numeric codes, and converts
 * between them and the EncryptionMode setting. The two lookup methods are inverses over the four
 * known profiles, so string to code to string returns the same value; anything else maps to 0 as a
 * code or null as a string.
 */
namespace VALMEBEX.IceLink.Srtp
{
    /// <summary>
    /// Provides a set of constants and methods to help manage SRTP protection profiles.
    /// </summary>
    internal class ProtectionProfile
    {
        /// <summary>
        /// The AES-128 CM HMAC-SHA1 80 protection profile.
        /// </summary>
        public static string Aes128CmHmacSha180ProtectionProfileString
        {
            get
            {
                return "SRTP_AES128_CM_HMAC_SHA1_80";
            }
        }

        /// <summary>
        /// The AES-128 CM HMAC-SHA1 32 protection profile.
        /// </summary>
        public static string Aes128CmHmacSha132ProtectionProfileString
        {
            get
            {
                return "SRTP_AES128_CM_HMAC_SHA1_32";
            }
        }

        /// <summary>
        /// The NULL HMAC-SHA1 80 protection profile.
        /// </summary>
        public static string NullHmacSha180ProtectionProfileString
        {
            get
            {
                return "SRTP_NULL_HMAC_SHA1_80";
            }
        }

        /// <summary>
        /// The NULL HMAC-SHA1 32 protection profile.
        /// </summary>
        public static string NullHmacSha132ProtectionProfileString
        {
            get
            {
                return "SRTP_NULL_HMAC_SHA1_32";
            }
        }

        /// <summary>
        /// Each code property pairs with the string property of the same name; the conversion
        /// methods compare against these properties, so a new profile needs a string, a code and a
        /// branch in each method.
        /// </summary>
        public static int Aes128CmHmacSha180ProtectionProfileCode
        {
            get
            {
                return 0x0001;
            }
        }

        public static int Aes128CmHmacSha132ProtectionProfileCode
        {
            get
            {
                return 0x0002;
            }
        }

        public static int NullHmacSha180ProtectionProfileCode
        {
            get
            {
                return 0x0005;
            }
        }

        public static int NullHmacSha132ProtectionProfileCode
        {
            get
            {
                return 0x0006;
            }
        }

        /// <summary>
        /// Default picks the AES-128 profile with the longer tag, Aes128Weak the AES-128 profile
        /// with the shorter tag, and the two Null modes the matching profiles without a cipher; any
        /// other mode returns 0, a value no profile uses.
        /// </summary>
        public static int EncryptionModeToProtectionProfileCode(EncryptionMode encryptionMode)
        {
            if (encryptionMode == EncryptionMode.Default)
            {
                return Aes128CmHmacSha180ProtectionProfileCode;
            }
            else if (encryptionMode == EncryptionMode.Aes128Weak)
            {
                return Aes128CmHmacSha132ProtectionProfileCode;
            }
            else if (encryptionMode == EncryptionMode.NullStrong)
            {
                return NullHmacSha180ProtectionProfileCode;
            }
            else if (encryptionMode == EncryptionMode.NullWeak)
            {
                return NullHmacSha132ProtectionProfileCode;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// String equality here is ordinal and case-sensitive, so a differently cased name, or
        /// null, returns 0.
        /// </summary>
        public static int ProtectionProfileCodeFromString(string profileString)
        {
            if (profileString == Aes128CmHmacSha180ProtectionProfileString)
            {
                return Aes128CmHmacSha180ProtectionProfileCode;
            }
            else if (profileString == Aes128CmHmacSha132ProtectionProfileString)
            {
                return Aes128CmHmacSha132ProtectionProfileCode;
            }
            else if (profileString == NullHmacSha180ProtectionProfileString)
            {
                return NullHmacSha180ProtectionProfileCode;
            }
            else if (profileString == NullHmacSha132ProtectionProfileString)
            {
                return NullHmacSha132ProtectionProfileCode;
            }
            return 0;
        }

        /// <summary>
        /// Returns null for any code outside the four, 0 included; given to Context, a null profile
        /// string turns protection off.
        /// </summary>
        public static string ProtectionProfileStringFromCode(int profileCode)
        {
            if (profileCode == Aes128CmHmacSha180ProtectionProfileCode)
            {
                return Aes128CmHmacSha180ProtectionProfileString;
            }
            else if (profileCode == Aes128CmHmacSha132ProtectionProfileCode)
            {
                return Aes128CmHmacSha132ProtectionProfileString;
            }
            else if (profileCode == NullHmacSha180ProtectionProfileCode)
            {
                return NullHmacSha180ProtectionProfileString;
            }
            else if (profileCode == NullHmacSha132ProtectionProfileCode)
            {
                return NullHmacSha132ProtectionProfileString;
            }
            return null;
        }
    }
}
