/*
 * Builds and reads the COOKIE_ECHO chunk, whose value is a cookie copied byte for byte.
 * Serialization writes the type and zero flags, appends the cookie, inserts the length at offset 2
 * and pads to a 4-byte boundary. Parsing copies chunkLen - 4 bytes back out and reports the padded
 * size as consumed.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPCookieEchoChunk : SCTPControlChunk
    {
        public SCTPCookieEchoChunk(byte[] cookieBytes)
        {
            this.CanBundleWithDataAndSACKChunks = true;
            this.chunkType = SCTPChunkType.CookieEcho;
            this.CookieBytes = cookieBytes;
            Unrecognized = false;
        }

        /// <summary>
        /// The cookie is serialized once, here. Changes made to the SCTPStateCookie after
        /// construction do not reach CookieBytes.
        /// </summary>
        public SCTPCookieEchoChunk(SCTPStateCookie cookie)
        {
            this.CanBundleWithDataAndSACKChunks = true;
            this.chunkType = SCTPChunkType.CookieEcho;
            this.CookieBytes = cookie.GetBytes();
        }

        public byte[] CookieBytes { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +--------+-+-------------+-------------------------------+
        /// |   10   |0| Reserved    |         Length = Variable     |
        /// +--------+-+-------------+-------------------------------+
        /// \                                                               \
        /// /                         Cookie (Variable)                     /
        /// \                                                               \
        /// +-------------------------------------------------------------+
        /// </remarks>
        public static byte[] GetBytes(SCTPCookieEchoChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);
            bytes.Add((byte)0);

            // Length field placeholder added after value is added

            bytes.AddRange(chunk.CookieBytes);

            // insert length after value and before padding are added
            bytes.InsertRange(2, BitAssistant.GetShortBytesFromIntegerNetwork(bytes.Count + 2)); // +2 for the length field itself
            // Padding goes in after the length, so the length excludes it. A 10-byte cookie gives
            // a count of 12, a length of 14, then 2 zero bytes for 16 in all.
            SCTPAuxilary.AddPadding(bytes);

            return bytes.ToArray();
        }

        /// <remarks>0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +--------+-+-------------+-------------------------------+
        /// |   10   |0| Reserved    |         Length = Variable     |
        /// +--------+-+-------------+-------------------------------+
        /// \                                                               \
        /// /                         Cookie (Variable)                     /
        /// \                                                               \
        /// +-------------------------------------------------------------+
        /// </remarks>
        public static SCTPCookieEchoChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                Log.Debug("SCTP manager received COOKIE_ECHO chunk from the other party");
                int chunkLen = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                // chunkLen includes the 4-byte header, so the cookie is chunkLen - 4 bytes. A
                // length below 4 makes the array size negative and falls into the catch.
                byte[] cookieBytes = new byte[chunkLen - 4];
                BitAssistant.Copy(bytes, 4, cookieBytes, 0, cookieBytes.Length);
                // The consumed size includes padding so the caller lands on the next chunk: a
                // length of 14 gives 14 + 2 = 16.
                offsetPlus = chunkLen + SCTPAuxilary.CalculatePaddingBytes(chunkLen);
                return new SCTPCookieEchoChunk(cookieBytes);
            }
            catch (System.Exception)
            {
                // Any failure, including a buffer shorter than the declared length, logs a warning
                // and returns null with offsetPlus 0.
                Log.Warn("Could not parse SCTP Cookie Echo chunk");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
