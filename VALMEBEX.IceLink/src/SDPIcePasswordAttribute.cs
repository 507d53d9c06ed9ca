using System;
using System.Text;

namespace VALMEBEX.IceLink {
	/// <summary>
	/// ICE password, kept between 22 and 256 characters inclusive.
	/// </summary>
	public class SDPIcePasswordAttribute : SDPAttribute {
        public SDPIcePasswordAttribute()
            : this(GeneratePassword()) {
        }

        /// <summary>
        /// A null password throws a NullReferenceException at the length check.
        /// </summary>
        public SDPIcePasswordAttribute(String password) {
            if (password.Length < 22 || password.Length > 256) {
                throw new Exception("password must be at least 22 characters long up to 256 characters.");
            }

            Password = password;
        }

        public String Password {
            get;
            private set;
        }

        public new static SDPIcePasswordAttribute FromValue(String value) {
            return new SDPIcePasswordAttribute(value);
        }

        internal override String GetValue() {
            return Password;
        }

        /// <summary>
        /// Produces exactly 22 characters, the minimum the constructor accepts.
        /// </summary>
        public static String GeneratePassword() {
            return LockedRandomizer.RandomString(22);
        }

        /// <summary>
        /// Derives the password from the ufrag and a per-process secret key, so equal ufrags give
        /// equal passwords; an HMAC-SHA256 hash is 32 bytes, giving 64 hex characters, within range.
        /// </summary>
        public static String GeneratePassword(String ufrag) {
            Byte[] passwordBytes = Crypto.GetHmacSha256(_PasswordKey, Encoding.UTF8.GetBytes(ufrag));
            return BitAssistant.GetHexString(passwordBytes);
        }

        private static readonly Byte[] _PasswordKey = Crypto.SecureRandom(32);
	}
}
