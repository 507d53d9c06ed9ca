/*
 * Serializes and verifies an SCTP state cookie. The association values are written in network byte
 * order into a 26-byte body, followed by an HMAC-MD5 of that body keyed with a secret. ParseBytes
 * reads the same fields back, recomputes the HMAC over the first 26 bytes with the caller's key,
 * and returns a cookie only when the two HMACs match. A cookie altered in transit or made with
 * another key therefore yields null.
 */
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    internal class SCTPStateCookie
    {
        public SCTPStateCookie(long myVTag, long peerVTag, long peerRWND, long lastReceivedTSNFromPeer, int outboundChannels, long timestamp, byte[] secretKey)
        {
            this.MyVerificationTag = myVTag;
            this.PeerVerificationTag = peerVTag;
            this.PeerRWND = peerRWND;
            this.LastReceivedTSNFromPeer = lastReceivedTSNFromPeer;
            this.NumberOfOutboundChannels = outboundChannels;
            this.Timestamp = timestamp;
            this.SecretKey = secretKey;
        }

        public long Timestamp { get; set; }

        public long MyVerificationTag { get; set; }

        public long PeerVerificationTag { get; set; }

        public long PeerRWND { get; set; }

        public long LastReceivedTSNFromPeer { get; set; }

        public int NumberOfOutboundChannels { get; set; }

        public byte[] SecretKey { get; set; }

        public byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Example: the body takes 8 + 4 + 4 + 4 + 4 + 2 = 26 bytes and HMAC-MD5 adds 16, so every
        /// cookie is 42 bytes. The HMAC covers the bytes collected so far, which is why it is
        /// appended last.
        /// </summary>
        public static byte[] GetBytes(SCTPStateCookie cookie)
        {
            ByteCollection byteCollection = new ByteCollection();
            byteCollection.AddRange(BitAssistant.GetLongBytesNetwork(cookie.Timestamp)); // 0-7
            byteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(cookie.MyVerificationTag)); // 8-11
            byteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(cookie.PeerVerificationTag)); // 12-15
            byteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(cookie.PeerRWND)); // 16-19
            byteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(cookie.LastReceivedTSNFromPeer)); // 20-23
            byteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cookie.NumberOfOutboundChannels)); // 24-25
            byteCollection.AddRange(Crypto.GetHmacMd5(cookie.SecretKey, byteCollection.ToArray())); // 26-41
            return byteCollection.ToArray();
        }

        /// <summary>
        /// Copies everything from startIndex to the end of value, so bytes after the cookie are
        /// carried along but ignored. offsetPlus still reports only the cookie's own length.
        /// </summary>
        public static SCTPStateCookie ParseBytes(byte[] value, int startIndex, out int offsetPlus, byte[] secretKey)
        {
            byte[] cookieBytes = new byte[value.Length - startIndex];
            BitAssistant.Copy(value, startIndex, cookieBytes, 0, cookieBytes.Length);
            return ParseBytes(cookieBytes, out offsetPlus, secretKey);
        }

        /// <summary>
        /// The fields are read before the HMAC check, but they reach the caller only when the HMACs
        /// match.
        /// </summary>
        public static SCTPStateCookie ParseBytes(byte[] bytes, out int offsetPlus, byte[] secretKey)
        {
            // parse
            long timestamp = BitAssistant.ToLongNetwork(bytes, 0);
            long myVTag = BitAssistant.ToLongFromIntegerNetwork(bytes, 8);
            long peerVTag = BitAssistant.ToLongFromIntegerNetwork(bytes, 12);
            long peerRWND = BitAssistant.ToLongFromIntegerNetwork(bytes, 16);
            long peerLastReceivedTSN = BitAssistant.ToLongFromIntegerNetwork(bytes, 20);
            int outboundChannels = BitAssistant.ToIntegerFromShortNetwork(bytes, 24);

            // verify
            byte[] theirHmac;
            {
                byte[] stateCookieBodyBytes = new byte[26];
                BitAssistant.Copy(bytes, 0, stateCookieBodyBytes, 0, stateCookieBodyBytes.Length);
                byte[] actualHmac = Crypto.GetHmacMd5(secretKey, stateCookieBodyBytes);
                int actualHmacLength = actualHmac.Length;
                theirHmac = new byte[actualHmacLength];
                BitAssistant.Copy(bytes, 26, theirHmac, 0, theirHmac.Length);
                if (BitAssistant.SequencesAreEqualConstantTime(theirHmac, actualHmac))
                {
                    // On success offsetPlus is 42 (26 body bytes plus the 16-byte HMAC), which
                    // lets callers step past the cookie. The returned cookie keeps the key that
                    // verified it as its SecretKey.
                    offsetPlus = 26 + actualHmacLength;
                    return new SCTPStateCookie(myVTag, peerVTag, peerRWND, peerLastReceivedTSN, outboundChannels, timestamp, secretKey);
                }
            }

            offsetPlus = 0;
            return null;
        }
    }
}
