using System;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Represents a STUN fingerprint attribute.
    /// </summary>
    public class FingerprintAttribute : Attribute
    {
        /// <summary>
        /// The CRC is XORed with this constant on both write and read, so a fingerprint is only
        /// valid when both sides use the same value.
        /// </summary>
        private static readonly long XorValue = 0x5354554eL;
        private const int MessageHeaderSize = 20;
        private static Crc32 _Crc32 = new Crc32(Crc32.Crc32Polynomial);

        #region Implement VALMEBEX.IceLink.Attribute

        /// <summary>
        /// The type of this attribute.
        /// </summary>
        public override int TypeValue
        {
            get { return FingerprintType; }
        }

        #endregion

        #region (de)serialization drivers

        /// <summary>
        /// Creates a new instance of the FingerprintAttribute class.
        /// </summary>
        public FingerprintAttribute()
        {
        }

        /// <summary>
        /// Reads the value of the fingerprint attribute from a buffer at the specified offset
        ///             and creates a new instance of the FingerprintAttribute class with that
        ///             value.
        /// </summary>
        /// 
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="messageBuffer"></param>
        /// 
        /// <returns>A FingerprintAttribute instance.</returns>
        public static FingerprintAttribute ReadValueFrom(DataBuffer buffer, int offset, DataBuffer messageBuffer)
        {
            FingerprintAttribute fingerprint = new FingerprintAttribute();

            const int lengthOffset = 2;

            // reader message data between lengthOffset and message end size
            // temporarily write message length at length offset
            int currentMessageLength = messageBuffer.Read16(lengthOffset);
            try
            {
                // The checksum covers the message with its header length field set as if it ended
                // just after this fingerprint. The length is patched in first, and the finally
                // block restores the original even when the check throws.
                messageBuffer.Write16(messageBuffer.Length - MessageHeaderSize + fingerprint.GetLength(), lengthOffset);

                // XOR the expected value with a number, to avoid a potential attack vector
                if ((buffer.Read32(offset) ^ XorValue) != GetCheckSum(messageBuffer))
                {
                    throw new Exception("Supplied checksum does not match calculated checksum.");
                }
            }
            finally
            {
                // write back message length so it's not corrupted
                messageBuffer.Write16(currentMessageLength, lengthOffset);
            }

            return fingerprint;
        }

        /// <summary>
        /// Get the length of the value in bytes.
        /// </summary>
        /// 
        /// <returns>The length of the value in bytes.</returns>
        protected override int GetValueLength()
        {
            return 4; // uint bytes
        }

        /// <summary>
        /// Write this attribute's value into a buffer at the specified offset.
        /// </summary>
        /// 
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // Writing needs the bytes of the message before this attribute, and they are not
            // passed to WriteValueTo, so MessageBuffer must be set by the caller first.
            if (MessageBuffer == null)
            {
                throw new Exception("Message buffer must be set before writing fingerprint attribute.");
            }

            const int lengthOffset = 2;

            // reader message data between lengthOffset and message end size
            // temporarily write message length at length offset
            int currentMessageLength = MessageBuffer.Read16(lengthOffset);
            try
            {
                // This uses the same length rule as ReadValueFrom: header excluded, this
                // attribute's full length included. If the two sides differ, every fingerprint
                // check fails.
                MessageBuffer.Write16(MessageBuffer.Length - MessageHeaderSize + GetLength(), lengthOffset);

                // XOR the expected value with a number, to avoid a potential attack vector
                buffer.Write32(GetCheckSum(MessageBuffer) ^ XorValue, offset);
            }
            finally
            {
                // write back message length so it's not corrupted
                MessageBuffer.Write16(currentMessageLength, lengthOffset);
            }
        }

        #endregion

        private static long GetCheckSum(DataBuffer messageBuffer)
        {
            // The CRC is taken over the buffer's window (Index and Length), not the whole backing
            // array.
            return _Crc32.Compute(messageBuffer.Data, messageBuffer.Index, messageBuffer.Length);
        }

        /// <summary>
        /// Gets or sets the message buffer (required for
        ///             writing).
        /// </summary>
        /// 
        /// <remarks>
        /// <para>The message buffer (required for writing).</para>
        /// </remarks>
        public DataBuffer MessageBuffer { get; set; }

        /// <summary>
        /// Returns a human-readable string representation of this instance.
        /// </summary>
        /// 
        /// <returns>A string that represents this instance.</returns>
        public override string ToString()
        {
            return "FINGERPRINT";
        }
    }
}
