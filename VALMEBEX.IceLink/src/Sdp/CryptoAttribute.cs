using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The SDES "crypto" attribute (RFC 4568): "tag crypto-suite key-params [session-params]",
    /// with key-params "method:info" joined by ';'.
    /// </summary>
    public class CryptoAttribute : Attribute
    {
        /// <summary>
        /// The tag that identifies this line among the crypto lines of a media description.
        /// </summary>
        public int Tag { get; private set; }

        /// <summary>
        /// The crypto suite (see <see cref="Sdp.CryptoSuite" />).
        /// </summary>
        public string CryptoSuite { get; private set; }

        /// <summary>
        /// The key parameters, key method to key info (for example "inline" to the base64 key and salt).
        /// </summary>
        public Dictionary<string, string> KeyParams { get; private set; }

        /// <summary>
        /// The session parameters (see <see cref="CryptoSessionParam" />).
        /// </summary>
        public List<string> SessionParams { get; private set; }

        /// <summary>
        /// Creates a crypto attribute.
        /// </summary>
        public CryptoAttribute(int tag, string cryptoSuite)
        {
            AttributeType = AttributeType.CryptoAttribute;
            MultiplexingCategory = AttributeCategory.Transport;
            Tag = tag;
            CryptoSuite = cryptoSuite;
            KeyParams = new Dictionary<string, string>();
            SessionParams = new List<string>();
        }

        /// <summary>
        /// Parses the value of a crypto attribute.
        /// </summary>
        public static CryptoAttribute FromAttributeValue(string value)
        {
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                throw new Exception(string.Format("Crypto attribute '{0}' needs a tag, a crypto suite and key parameters.", value));
            }
            CryptoAttribute attribute = new CryptoAttribute(ParseAssistant.ParseIntegerValue(parts[0]), parts[1]);
            foreach (string keyParam in parts[2].Split(';'))
            {
                int colon = keyParam.IndexOf(':');
                if (colon > 0)
                {
                    attribute.KeyParams[keyParam.Substring(0, colon)] = keyParam.Substring(colon + 1);
                }
            }
            for (int i = 3; i < parts.Length; i++)
            {
                attribute.SessionParams.Add(parts[i]);
            }
            return attribute;
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        protected override string GetAttributeValue()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Tag.ToString());
            builder.Append(" ");
            builder.Append(CryptoSuite);
            builder.Append(" ");
            bool first = true;
            foreach (KeyValuePair<string, string> keyParam in KeyParams)
            {
                if (!first)
                {
                    builder.Append(";");
                }
                builder.Append(keyParam.Key);
                builder.Append(":");
                builder.Append(keyParam.Value);
                first = false;
            }
            foreach (string sessionParam in SessionParams)
            {
                builder.Append(" ");
                builder.Append(sessionParam);
            }
            return builder.ToString();
        }
    }
}
