/*
 * Holds association parameters and turns them into a self-authenticating byte block. GetBytes
 * writes 27 bytes of fields followed by an HMAC-SHA1 of those bytes under SecretKey. ParseBytes
 * reads the fields back only when the trailing MAC matches one recomputed with the key it is
 * given. The key itself is never written, so parsing needs the key that built the cookie, and the
 * returned cookie holds that key.
 */
namespace VALMEBEX.IceLink.Sctp
{
    internal class StateCookie
    {
        public long Timestamp { get; set; }

        public long MyVerificationTag { get; set; }

        public long PeerVerificationTag { get; set; }

        public long PeerReceiverWindowCredit { get; set; }

        public long LastReceivedTsnFromPeer { get; set; }

        public int NumberOfOutboundStreams { get; set; }

        public bool PartialReliabilityExtensionSupported { get; set; }

        public DataBuffer SecretKey { get; set; }

        public StateCookie(long myVTag, long peerVTag, long peerReceiverWindowCredit, long lastReceivedTsnFromPeer, int outboundStreams, long timestamp, DataBuffer secretKey, bool partialReliabilitySupported)
        {
            MyVerificationTag = myVTag;
            PeerVerificationTag = peerVTag;
            PeerReceiverWindowCredit = peerReceiverWindowCredit;
            LastReceivedTsnFromPeer = lastReceivedTsnFromPeer;
            NumberOfOutboundStreams = outboundStreams;
            Timestamp = timestamp;
            SecretKey = secretKey;
            PartialReliabilityExtensionSupported = partialReliabilitySupported;
        }

        public byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Offsets: timestamp 0-7, own tag 8-11, peer tag 12-15, window credit 16-19, last TSN
        /// 20-23, outbound streams 24-25 and the extension flag as 1 or 0 at 26. The 20-byte
        /// HMAC-SHA1 follows from 27, for 47 bytes in all.
        /// </summary>
        public static byte[] GetBytes(StateCookie cookie)
        {
            ByteCollection val = new ByteCollection();
            val.AddRange(Binary.ToBytes64(cookie.Timestamp, false));
            val.AddRange(Binary.ToBytes32(cookie.MyVerificationTag, false));
            val.AddRange(Binary.ToBytes32(cookie.PeerVerificationTag, false));
            val.AddRange(Binary.ToBytes32(cookie.PeerReceiverWindowCredit, false));
            val.AddRange(Binary.ToBytes32(cookie.LastReceivedTsnFromPeer, false));
            val.AddRange(Binary.ToBytes16(cookie.NumberOfOutboundStreams, false));
            if (cookie.PartialReliabilityExtensionSupported)
            {
                val.AddRange(Binary.ToBytes8(1));
            }
            else
            {
                val.AddRange(Binary.ToBytes8(0));
            }
            // The MAC covers exactly the 27 field bytes, since val holds nothing else at this
            // point.
            val.AddRange(MacContextBase.Compute(MacType.HmacSha1, cookie.SecretKey, DataBuffer.Wrap(val.ToArray())).ToArray());

            return val.ToArray();
        }

        /// <summary>
        /// Copies from startIndex to the end, so the other overload reads at fixed offsets from 0;
        /// offsetPlus is therefore relative to startIndex.
        /// </summary>
        public static StateCookie ParseBytes(byte[] value, int startIndex, out int offsetPlus, DataBuffer secretKey)
        {
            byte[] secondValues = new byte[value.Length - startIndex];
            BitAssistant.Copy(value, startIndex, secondValues, 0, secondValues.Length);

            return ParseBytes(secondValues, out offsetPlus, secretKey);
        }

        public static StateCookie ParseBytes(byte[] bytes, out int offsetPlus, DataBuffer secretKey)
        {
            long timestamp = Binary.FromBytes64(bytes, 0, false);
            long myVTag = Binary.FromBytes32(bytes, 8, false);
            long peerVTag = Binary.FromBytes32(bytes, 12, false);
            long peerWindow = Binary.FromBytes32(bytes, 16, false);
            long lastTsn = Binary.FromBytes32(bytes, 20, false);
            int outStreams = Binary.FromBytes16(bytes, 24, false);
            // Any nonzero flag byte means the extension is supported.
            int extSupport = Binary.FromBytes8(bytes, 26);
            bool partialExt = false;
            if (extSupport != 0)
                partialExt = true;

            // Recomputes the MAC over the first 27 bytes and takes that many following bytes as
            // the received MAC.
            byte[] val = new byte[27];
            BitAssistant.Copy(bytes, 0, val, 0, val.Length);
            byte[] testMe = MacContextBase.Compute(MacType.HmacSha1, secretKey, DataBuffer.Wrap(val)).ToArray();
            int testLen = testMe.Length;
            val = new byte[testLen];
            BitAssistant.Copy(bytes, 27, val, 0, val.Length);

            // The comparison runs in constant time. A mismatch, such as a cookie built with
            // another key or with any field changed, yields null with offsetPlus 0. A match
            // consumes 27 plus the MAC length, which is 47 for HMAC-SHA1.
            if (BitAssistant.SequencesAreEqualConstantTime(val, testMe))
            {
                offsetPlus = 27 + testLen;
                return new StateCookie(myVTag, peerVTag, peerWindow, lastTsn, outStreams, timestamp, secretKey, partialExt);
            }
            else
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
