/*
 * Parses, holds and writes back an SDP crypto attribute value made of a numeric tag, a crypto
 * suite name, key parameters and session parameters. FromValue splits incoming text on spaces,
 * semicolons and colons into those parts, and GetValue joins them back with spaces. GetKey and
 * GetSalt decode the base64 text stored under the inline key method and split it into a 16-byte
 * key and a 14-byte salt. SetKeySalt does the reverse: it stores a key and salt as that same
 * base64 text.
 */
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an SDP crypto attribute.
    /// </summary>
    public class SDPCryptoAttribute : SDPAttribute
    {
        #region Constructors

        /// <summary>
        /// Leaves KeyParams and SessionParams null; only FromValue uses it, and it sets every
        /// property through its object initializer.
        /// </summary>
        private SDPCryptoAttribute()
            : base()
        {
        }

        /// <summary>
        /// Creates an SDP crypto attribute with the given tag and crypto suite.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <param name="cryptoSuite">The crypto suite.</param>
        public SDPCryptoAttribute(int tag, string cryptoSuite)
        {
            // Unlike the private constructor, this one starts with empty key and session parameter
            // collections, so SetKeySalt and GetValue can use them at once.
            Tag = tag;
            CryptoSuite = cryptoSuite;
            KeyParams = new System.Collections.Generic.Dictionary<string, string>();
            SessionParams = new System.Collections.Generic.List<string>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the tag of the crypto attribute.
        /// </summary>
        public int Tag { get; set; }

        /// <summary>
        /// Gets the crypto suite of the crypto attribute.
        /// </summary>
        public string CryptoSuite { get; private set; }

        /// <summary>
        /// Gets the collection of key parameters of the crypto attribute.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> KeyParams { get; private set; }

        /// <summary>
        /// Gets the list of session parameters of the crypto attribute.
        /// </summary>
        public System.Collections.Generic.List<string> SessionParams { get; private set; }

        /// <summary>
        /// Creates an SDP crypto parameter from the given value.
        /// </summary>
        /// <param name="value">The value.</param>
        public static SDPCryptoAttribute FromValue(string value)
        {
            // The value must contain at least two spaces, one after the tag and one after the
            // suite; with fewer, IndexOf returns -1 and Substring throws.
            int index = value.IndexOf(" ");
            int tag = ParseAssistant.ParseIntegerValue(value.Substring(0, index));
            value = value.Substring(index + 1);

            index = value.IndexOf(" ");
            string cryptoSuite = value.Substring(0, index);
            value = value.Substring(index + 1);

            var keyParams = new System.Collections.Generic.Dictionary<string, string>();
            var sessionParams = new System.Collections.Generic.List<string>();
            // With no further space, the rest is only key parameters. Otherwise, text up to the
            // space holds key parameters and every later space-separated token is a session
            // parameter.
            index = value.IndexOf(" ");
            if (index == -1)
            {
                // Key parameters are separated by ';' and split on the first ':' only. For
                // example, "k:v;m:a:b" gives k to "v" and m to "a:b". A part without ':' is
                // dropped, and a repeated key keeps its last value.
                string[] keyParamArray = value.Split(new char[] { ';' });
                foreach (string keyParam in keyParamArray)
                {
                    string[] keyParamParts = keyParam.Split(new char[] { ':' }, 2);
                    if (keyParamParts.Length == 2)
                    {
                        keyParams[keyParamParts[0]] = keyParamParts[1];
                    }
                }
            }
            else
            {
                string keyParamString = value.Substring(0, index);
                string[] keyParamArray = keyParamString.Split(new char[] { ';' });
                foreach (string keyParam in keyParamArray)
                {
                    string[] keyParamParts = keyParam.Split(new char[] { ':' }, 2);
                    if (keyParamParts.Length == 2)
                    {
                        keyParams[keyParamParts[0]] = keyParamParts[1];
                    }
                }

                value = value.Substring(index + 1);
                // Trace of "7 S k:v p q": tag 7, suite "S", KeyParams {k: "v"} and SessionParams
                // ["p", "q"]. Consecutive spaces would add empty session parameters.
                string[] sessionParamArray = value.Split(new char[] { ' ' });
                foreach (string sessionParam in sessionParamArray)
                {
                    sessionParams.Add(sessionParam);
                }
            }

            return new SDPCryptoAttribute()
            {
                Tag = tag,
                CryptoSuite = cryptoSuite,
                KeyParams = keyParams,
                SessionParams = sessionParams
            };
        }

        /// <summary>
        /// Gets the raw key.
        /// </summary>
        public byte[] GetKey()
        {
            // Only these four suites are accepted. For any of them, the inline value must decode
            // to 30 bytes of key followed by salt.
            if (CryptoSuite == SDPCryptoSuite.AESCM128HMACSHA180 ||
                CryptoSuite == SDPCryptoSuite.AESCM128HMACSHA132 ||
                CryptoSuite == SDPCryptoSuite.NULLHMACSHA180 || CryptoSuite == SDPCryptoSuite.NULLHMACSHA132)
            {
                // Only the text before the first '|' is decoded, so anything after it (such as a
                // lifetime) is ignored. The indexer throws if no inline key parameter is present.
                byte[] key = System.Convert.FromBase64String(KeyParams[SDPCryptoKeyMethod.Inline].Split(new char[] { '|' })[0]);
                if (key.Length != 30)
                {
                    throw new System.Exception("Unexpected key/salt length.");
                }
                // Bytes 0 to 15 of the 30-byte block are the key; GetSalt returns bytes 16 to 29.
                return BitAssistant.SubArray(key, 0, 16);
            }
            else
            {
                throw new System.Exception(string.Format("Unrecognized crypto-suite: {0}.", CryptoSuite));
            }
        }

        /// <summary>
        /// Gets the raw salt.
        /// </summary>
        public byte[] GetSalt()
        {
            if (CryptoSuite == SDPCryptoSuite.AESCM128HMACSHA180 ||
                CryptoSuite == SDPCryptoSuite.AESCM128HMACSHA132 ||
                CryptoSuite == SDPCryptoSuite.NULLHMACSHA180 || CryptoSuite == SDPCryptoSuite.NULLHMACSHA132)
            {
                byte[] key = System.Convert.FromBase64String(KeyParams[SDPCryptoKeyMethod.Inline].Split(new char[] { '|' })[0]);
                if (key.Length != 30)
                {
                    throw new System.Exception("Unexpected key/salt length.");
                }
                return BitAssistant.SubArray(key, 16, 14);
            }
            else
            {
                throw new System.Exception(string.Format("Unrecognized crypto-suite: {0}.", CryptoSuite));
            }
        }

        /// <summary>
        /// Sets the raw key and salt.
        /// </summary>
        /// <param name="key">The raw key.</param>
        /// <param name="salt">The raw salt.</param>
        public SDPCryptoAttribute SetKeySalt(byte[] key, byte[] salt)
        {
            // Writes key bytes first and salt bytes right after them, so a 16-byte key and 14-byte
            // salt give the 30-byte block GetKey and GetSalt expect. No lengths are checked here.
            byte[] keySaltBytes = new byte[key.Length + salt.Length];
            for (int i = 0; i < key.Length; i++)
            {
                keySaltBytes[i] = key[i];
            }
            for (int i = 0; i < salt.Length; i++)
            {
                keySaltBytes[key.Length + i] = salt[i];
            }
            // Overwrites the whole inline value, including anything that followed a '|'. The
            // attribute is returned so calls can be chained.
            KeyParams[SDPCryptoKeyMethod.Inline] = System.Convert.ToBase64String(keySaltBytes);
            return this;
        }

        /// <summary>
        /// Writes "tag suite" and then " key:value" for each key parameter in dictionary
        /// enumeration order, followed by each session parameter. For example, tag 1, suite "S",
        /// {k: "v"} and ["p"] give "1 S k:v p".
        /// </summary>
        internal override string GetValue()
        {
            var builder = new System.Text.StringBuilder();

            builder.Append(Tag.ToString());
            builder.Append(" ");
            builder.Append(CryptoSuite);

            foreach (string key in KeyParams.Keys)
            {
                builder.Append(" ");
                builder.Append(key);
                builder.Append(":");
                builder.Append(KeyParams[key]);
            }

            foreach (string sessionParam in SessionParams)
            {
                builder.Append(" ");
                builder.Append(sessionParam);
            }

            return builder.ToString();
        }

        #endregion
    }
}
