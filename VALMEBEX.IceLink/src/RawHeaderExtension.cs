using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An RTP header extension kept as read from the wire: the 16-bit profile ID and the data,
    /// whose length is a whole number of 32-bit words (RFC 3550, 5.3.1).
    /// </summary>
    public class RawHeaderExtension : IRtpHeaderExtension
    {
        private readonly byte[] _Data;

        /// <summary>
        /// The two bytes of the profile-defined ID.
        /// </summary>
        public byte[] Id { get; private set; }

        /// <summary>
        /// The length of the data in 32-bit words.
        /// </summary>
        public int Length { get { return _Data.Length / 4; } }

        /// <summary>
        /// Creates a header extension from its ID and data.
        /// </summary>
        public RawHeaderExtension(byte[] id, byte[] data)
        {
            if (data.Length % 4 != 0)
            {
                throw new Exception("RTP header extension data must be a whole number of 32-bit words.");
            }
            Id = id;
            _Data = data;
        }

        /// <summary>
        /// Writes the data at <paramref name="offset" />.
        /// </summary>
        public void FillBuffer(DataBuffer buffer, int offset)
        {
            buffer.WriteBytes(_Data, offset);
        }
    }
}
