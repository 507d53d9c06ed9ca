using System;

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
        /// Derives the password from the ufrag, so equal ufrags give equal passwords; an MD5 hash
        /// is 16 bytes, giving 32 hex characters, within range.
        /// </summary>
        public static String GeneratePassword(String ufrag) {
            Byte[] passwordBytes = Crypto.GetMd5Hash(ufrag);
            return BitAssistant.GetHexString(passwordBytes);
        }
	}
}
