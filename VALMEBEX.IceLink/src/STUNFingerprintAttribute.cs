using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN FINGERPRINT attribute: the CRC-32 of the message bytes preceding it, XOR'd with
    /// 0x5354554E.
    /// </summary>
    public class STUNFingerprintAttribute : STUNAttribute
    {
        private const uint XorValue = 0x5354554E;
        private static Crc32 Crc = new Crc32(Crc32.Crc32Polynomial);

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public STUNFingerprintAttribute() { }

        /// <summary>
        /// The fingerprint value (set when written or parsed).
        /// </summary>
        public uint Value { get; private set; }

        private static uint GetChecksum(byte[] messageBytes)
        {
            return (uint)Crc.Compute(messageBytes, 0, messageBytes.Length) ^ XorValue;
        }

        #region Serialization

        /// <summary>
        /// Gets an attribute from value bytes. A fingerprint that does not match the message
        /// throws, so the message is not taken for STUN.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <param name="messageBytes">The message bytes preceding the attribute.</param>
        /// <returns>The STUN attribute.</returns>
        public static STUNFingerprintAttribute FromValueBytes(byte[] valueBytes, byte[] messageBytes)
        {
            uint value = (uint)BitAssistant.ToLongFromIntegerNetwork(valueBytes, 0);
            if (messageBytes == null || value != GetChecksum(messageBytes))
            {
                throw new Exception("Supplied checksum does not match calculated checksum.");
            }
            return new STUNFingerprintAttribute()
            {
                Value = value
            };
        }

        /// <summary>
        /// Gets the attribute bytes for a message whose preceding bytes (header length already
        /// counting this attribute) are given.
        /// </summary>
        internal byte[] GetBytes(byte[] messageBytes)
        {
            Value = GetChecksum(messageBytes);
            return GetBytes();
        }

        internal override byte[] GetValueBytes()
        {
            return BitAssistant.GetIntegerBytesFromLongNetwork(Value);
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return "FINGERPRINT";
        }
    }
}
