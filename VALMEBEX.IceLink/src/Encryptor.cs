/*
 * Protects RTP and RTCP packets for one stream with SRTP. The constructor derives session cipher
 * keys, salts and HMAC-SHA1 keys for the outgoing direction from the local master key and salt,
 * and for the incoming direction from the remote ones. EncryptRTP and DecryptRTP then track the
 * RTP rollover counter per direction through GetPacketIndex, while EncryptRTCP numbers outgoing
 * compound packets with a 31-bit index that travels in the packet. Outgoing state is guarded by
 * one lock and incoming state by another, so sending and receiving do not block each other. In
 * Null mode the four packet methods only serialize or parse.
 */
using System;
using System.Security.Cryptography;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// SRTP and SRTCP protection (RFC 3711) for one component, with the master keys and salts of
    /// both directions. AES-128 counter mode encrypts, HMAC-SHA1 authenticates (80- or 32-bit RTP
    /// tag, always 80-bit for RTCP); the null modes authenticate only, and EncryptionMode.Null
    /// passes packets through unchanged.
    /// </summary>
    internal class Encryptor
    {
        /// <summary>
        /// Derive XORs one of these labels into byte 7 of the salt, so each label gives a different
        /// keystream from the same master key and salt.
        /// </summary>
        private const byte RtpKeyLabel = 0;
        private const byte RtpAuthLabel = 1;
        private const byte RtpSaltLabel = 2;
        private const byte RtcpKeyLabel = 3;
        private const byte RtcpAuthLabel = 4;
        private const byte RtcpSaltLabel = 5;
        /// <summary>
        /// The SRTCP tag is always 10 bytes, whatever length the RTP tag has.
        /// </summary>
        private const int RtcpTagLength = 10;

        /// <summary>
        /// The ciphers stay null in NullStrong and NullWeak mode, so the packet methods skip the
        /// transform but still compute and check tags.
        /// </summary>
        private SrtpCipher RtpEncryptionCipher;
        private SrtpCipher RtpDecryptionCipher;
        private SrtpCipher RtcpEncryptionCipher;
        private SrtpCipher RtcpDecryptionCipher;
        /// <summary>
        /// The Encryption MACs are keyed from the local master key and salt, and the Decryption
        /// MACs from the remote ones.
        /// </summary>
        private HMACSHA1 RtpEncryptionMac;
        private HMACSHA1 RtpDecryptionMac;
        private HMACSHA1 RtcpEncryptionMac;
        private HMACSHA1 RtcpDecryptionMac;
        /// <summary>
        /// Gives how many of the 20 HMAC-SHA1 bytes are appended to an RTP packet: 10 or 4.
        /// </summary>
        private int RtpTagLength;

        private object EncryptLock = new object();
        private object DecryptLock = new object();

        /// <summary>
        /// A value of -1 means no packet has been seen yet, and GetPacketIndex then takes the first
        /// sequence number as the highest.
        /// </summary>
        private int RtpEncryptionHighestSequenceNumber = -1;
        private long RtpEncryptionRoc;
        private int RtpDecryptionHighestSequenceNumber = -1;
        private long RtpDecryptionRoc;
        /// <summary>
        /// Holds the next SRTCP index to send. It is kept to 31 bits because the top bit of the
        /// 32-bit field is the E flag.
        /// </summary>
        private long SrtcpIndex;

        public Encryptor(StreamProtocol protocol, EncryptionMode encryptionMode, byte[] localKey, byte[] localSalt, byte[] remoteKey, byte[] remoteSalt)
        {
            Protocol = protocol;
            EncryptionMode = encryptionMode;
            // In Null mode the keys and salts are not checked, and every cipher and MAC field
            // stays null.
            if (encryptionMode == EncryptionMode.Null)
            {
                return;
            }

            // A 16-byte key and a 14-byte salt match AES-128 and the SRTP master salt length. A
            // null or wrong-sized value throws before any key is derived.
            if (localKey == null || localKey.Length != 16 || remoteKey == null || remoteKey.Length != 16)
            {
                throw new Exception("SRTP master keys must be 16 bytes.");
            }
            if (localSalt == null || localSalt.Length != 14 || remoteSalt == null || remoteSalt.Length != 14)
            {
                throw new Exception("SRTP master salts must be 14 bytes.");
            }

            // Session keys come from the master key and salt with a key derivation rate of 0.
            if (encryptionMode == EncryptionMode.Default || encryptionMode == EncryptionMode.Aes128Weak)
            {
                // Each direction gets a 16-byte cipher key and a 14-byte session salt for
                // SrtpCipher.
                RtpEncryptionCipher = new SrtpCipher(Derive(localKey, localSalt, RtpKeyLabel, 16), Derive(localKey, localSalt, RtpSaltLabel, 14));
                RtcpEncryptionCipher = new SrtpCipher(Derive(localKey, localSalt, RtcpKeyLabel, 16), Derive(localKey, localSalt, RtcpSaltLabel, 14));
                RtpDecryptionCipher = new SrtpCipher(Derive(remoteKey, remoteSalt, RtpKeyLabel, 16), Derive(remoteKey, remoteSalt, RtpSaltLabel, 14));
                RtcpDecryptionCipher = new SrtpCipher(Derive(remoteKey, remoteSalt, RtcpKeyLabel, 16), Derive(remoteKey, remoteSalt, RtcpSaltLabel, 14));
            }
            // The 20-byte HMAC keys are derived in every non-Null mode, which is how NullStrong
            // and NullWeak authenticate without encrypting.
            RtpEncryptionMac = new HMACSHA1(Derive(localKey, localSalt, RtpAuthLabel, 20));
            RtcpEncryptionMac = new HMACSHA1(Derive(localKey, localSalt, RtcpAuthLabel, 20));
            RtpDecryptionMac = new HMACSHA1(Derive(remoteKey, remoteSalt, RtpAuthLabel, 20));
            RtcpDecryptionMac = new HMACSHA1(Derive(remoteKey, remoteSalt, RtcpAuthLabel, 20));
            // For example, Aes128Weak and NullWeak append 4 tag bytes, while Default and
            // NullStrong append 10.
            RtpTagLength = (encryptionMode == EncryptionMode.Aes128Weak || encryptionMode == EncryptionMode.NullWeak) ? 4 : 10;
        }

        public StreamProtocol Protocol { get; private set; }

        public EncryptionMode EncryptionMode { get; private set; }

        /// <summary>
        /// Serializes and protects an RTP packet. Returns null if the packet cannot be encrypted.
        /// </summary>
        public byte[] EncryptRTP(RTPPacket packet)
        {
            byte[] plain = packet.GetBytes();
            if (EncryptionMode == EncryptionMode.Null)
            {
                return plain;
            }
            // A negative result means the header is truncated or runs past the data, and the
            // packet is dropped by returning null.
            int headerLength = GetRtpHeaderLength(plain, plain.Length);
            if (headerLength < 0)
            {
                return null;
            }
            try
            {
                lock (EncryptLock)
                {
                    long roc;
                    // The sequence number sits at bytes 2 and 3. The outgoing state is passed by
                    // ref, so each sent packet updates the highest sequence number and the
                    // rollover counter.
                    long index = GetPacketIndex(NetworkBuffer.FromData16(plain, 2), ref RtpEncryptionHighestSequenceNumber, ref RtpEncryptionRoc, out roc);
                    // The header stays in clear and only the payload from headerLength on is
                    // encrypted, keyed by the SSRC at bytes 8 to 11. The extra space at the end
                    // holds the tag.
                    byte[] output = new byte[plain.Length + RtpTagLength];
                    BitAssistant.Copy(plain, 0, output, 0, plain.Length);
                    if (RtpEncryptionCipher != null)
                    {
                        RtpEncryptionCipher.Transform(output, headerLength, plain.Length - headerLength, NetworkBuffer.FromData32(plain, 8), index);
                    }
                    // The tag covers the whole encrypted packet followed by the ROC, which is not
                    // sent. It is then cut to RtpTagLength bytes, so a 172-byte packet in Default
                    // mode becomes 182 bytes.
                    byte[] tag = ComputeTag(RtpEncryptionMac, output, plain.Length, roc);
                    BitAssistant.Copy(tag, 0, output, plain.Length, RtpTagLength);
                    return output;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown while encrypting are logged and reported as a null result, the
                // same as a bad header.
                Log.Error("Could not encrypt RTP packet.", ex);
                return null;
            }
        }

        /// <summary>
        /// Checks and decrypts an SRTP packet. Returns null if authentication fails.
        /// </summary>
        public RTPPacket DecryptRTP(byte[] data)
        {
            if (EncryptionMode == EncryptionMode.Null)
            {
                return RTPPacket.ParseBytes(data);
            }
            // This is the packet length without the tag. If the data is shorter than 12 bytes plus
            // the tag, GetRtpHeaderLength returns -1.
            int length = data.Length - RtpTagLength;
            int headerLength = GetRtpHeaderLength(data, length);
            if (headerLength < 0)
            {
                return null;
            }
            lock (DecryptLock)
            {
                // The index is estimated without updating the state, so a forged packet cannot move
                // the rollover counter.
                int highest = RtpDecryptionHighestSequenceNumber;
                long rocState = RtpDecryptionRoc;
                long roc;
                long index = GetPacketIndex(NetworkBuffer.FromData16(data, 2), ref highest, ref rocState, out roc);
                // The tag is checked before anything is decrypted, over the received bytes plus
                // the estimated ROC.
                byte[] tag = ComputeTag(RtpDecryptionMac, data, length, roc);
                if (!TagsMatch(tag, data, length, RtpTagLength))
                {
                    Log.Debug("Could not decrypt RTP packet. Authentication failed.");
                    return null;
                }
                // The estimated state is committed only after the tag has matched.
                RtpDecryptionHighestSequenceNumber = highest;
                RtpDecryptionRoc = rocState;
                // The payload is decrypted in a copy without the tag, so the caller's array is
                // left unchanged.
                byte[] plain = BitAssistant.SubArray(data, 0, length);
                if (RtpDecryptionCipher != null)
                {
                    RtpDecryptionCipher.Transform(plain, headerLength, length - headerLength, NetworkBuffer.FromData32(plain, 8), index);
                }
                return RTPPacket.ParseBytes(plain);
            }
        }

        /// <summary>
        /// Serializes the packets as one compound packet and protects it.
        /// </summary>
        public byte[] EncryptRTCP(RTCPPacket[] packets)
        {
            byte[] plain = RTCPPacket.GetBytes(packets);
            if (EncryptionMode == EncryptionMode.Null)
            {
                return plain;
            }
            // The first 8 bytes, the RTCP header and the sender SSRC, are never encrypted, so a
            // shorter compound packet cannot be protected.
            if (plain == null || plain.Length < 8)
            {
                return null;
            }
            try
            {
                lock (EncryptLock)
                {
                    long index = SrtcpIndex;
                    // The index wraps within 31 bits. For example, 0x7FFFFFFF plus 1 masks to 0.
                    SrtcpIndex = (SrtcpIndex + 1) & 0x7FFFFFFF;
                    // The output is laid out as the compound packet, then the 4-byte E-flag and
                    // index word, then the 10-byte tag. For example, a 28-byte compound packet
                    // becomes 42 bytes.
                    byte[] output = new byte[plain.Length + 4 + RtcpTagLength];
                    BitAssistant.Copy(plain, 0, output, 0, plain.Length);
                    long eIndex = index;
                    if (RtcpEncryptionCipher != null)
                    {
                        // Encryption starts after the first 8 bytes, keyed by the sender SSRC at
                        // bytes 4 to 7.
                        RtcpEncryptionCipher.Transform(output, 8, plain.Length - 8, NetworkBuffer.FromData32(plain, 4), index);
                        // The E flag marks an encrypted payload.
                        eIndex |= 0x80000000L;
                    }
                    Binary.ToBytes32(eIndex, false, output, plain.Length);
                    // A roc of -1 tells ComputeTag not to append a ROC. The SRTCP tag covers the
                    // packet and the index word.
                    byte[] tag = ComputeTag(RtcpEncryptionMac, output, plain.Length + 4, -1);
                    BitAssistant.Copy(tag, 0, output, plain.Length + 4, RtcpTagLength);
                    return output;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not encrypt RTCP packet.", ex);
                return null;
            }
        }

        /// <summary>
        /// Checks and decrypts an SRTCP compound packet. Returns null if authentication fails.
        /// </summary>
        public RTCPPacket[] DecryptRTCP(byte[] data)
        {
            if (EncryptionMode == EncryptionMode.Null)
            {
                return RTCPPacket.Parse(data);
            }
            // The minimum is 8 header bytes, a 4-byte index word and the 10-byte tag, which is 22
            // bytes.
            if (data.Length < 12 + RtcpTagLength)
            {
                return null;
            }
            // This is the length of the compound packet alone, without the index word and the tag.
            int length = data.Length - 4 - RtcpTagLength;
            lock (DecryptLock)
            {
                byte[] tag = ComputeTag(RtcpDecryptionMac, data, length + 4, -1);
                if (!TagsMatch(tag, data, length + 4, RtcpTagLength))
                {
                    Log.Debug("Could not decrypt RTCP packet. Authentication failed.");
                    return null;
                }
                // The index word is covered by the tag, so it is read only after authentication.
                long eIndex = NetworkBuffer.FromData32(data, length);
                byte[] plain = BitAssistant.SubArray(data, 0, length);
                // When the E flag is clear, or the mode has no cipher, the payload is parsed as it
                // arrived. The lower 31 bits give the index.
                if ((eIndex & 0x80000000L) != 0 && RtcpDecryptionCipher != null)
                {
                    RtcpDecryptionCipher.Transform(plain, 8, length - 8, NetworkBuffer.FromData32(plain, 4), eIndex & 0x7FFFFFFF);
                }
                return RTCPPacket.Parse(plain);
            }
        }

        /// <summary>
        /// Fixed header, CSRC list and header extension; -1 if the data is too short.
        /// </summary>
        private static int GetRtpHeaderLength(byte[] data, int length)
        {
            if (length < 12)
            {
                return -1;
            }
            // The low four bits of the first byte count 4-byte CSRC entries, and bit 0x10 marks a
            // header extension. For example, a first byte of 0x92 gives 12 + 8 = 20 bytes with no
            // extension.
            int headerLength = 12 + 4 * (data[0] & 0x0F);
            if ((data[0] & 0x10) != 0)
            {
                if (length < headerLength + 4)
                {
                    return -1;
                }
                // The extension has a 4-byte header whose second 16-bit field counts 32-bit words.
                // For example, with no CSRCs and 1 word, the header is 12 + 4 + 4 = 20 bytes.
                headerLength += 4 + 4 * NetworkBuffer.FromData16(data, headerLength + 2);
            }
            return (headerLength > length) ? -1 : headerLength;
        }

        /// <summary>
        /// RFC 3711 appendix A: the index is 2^16 * ROC + SEQ, where the ROC guess follows the
        /// highest sequence number seen so far.
        /// </summary>
        private static long GetPacketIndex(int sequenceNumber, ref int highestSequenceNumber, ref long rolloverCounter, out long roc)
        {
            // The first packet sets the highest sequence number and uses the current ROC as it is.
            if (highestSequenceNumber == -1)
            {
                highestSequenceNumber = sequenceNumber;
                roc = rolloverCounter;
                return sequenceNumber;
            }
            if (highestSequenceNumber < 32768)
            {
                // A sequence number more than 32768 above a low highest value is taken to come
                // from before the rollover. It uses ROC - 1, masked to 32 bits, and nothing is
                // stored. For example, highest 100 and seq 65500 gives a difference of 65400.
                if (sequenceNumber - highestSequenceNumber > 32768)
                {
                    roc = (rolloverCounter - 1) & 0xFFFFFFFFL;
                }
                else
                {
                    roc = rolloverCounter;
                    highestSequenceNumber = Math.Max(highestSequenceNumber, sequenceNumber);
                }
            }
            else
            {
                // A sequence number more than 32768 below a high highest value is taken to follow
                // a rollover. ROC + 1 is stored, and the sequence number becomes the new highest.
                // For example, highest 65500 and seq 5: 65500 - 32768 = 32732, which is more than
                // 5.
                if (highestSequenceNumber - 32768 > sequenceNumber)
                {
                    roc = (rolloverCounter + 1) & 0xFFFFFFFFL;
                    highestSequenceNumber = sequenceNumber;
                    rolloverCounter = roc;
                }
                else
                {
                    roc = rolloverCounter;
                    highestSequenceNumber = Math.Max(highestSequenceNumber, sequenceNumber);
                }
            }
            // For example, ROC 1 and sequence number 5 give index 65541.
            return 65536L * roc + sequenceNumber;
        }

        /// <summary>
        /// HMAC-SHA1 over the first length bytes, followed by the ROC for RTP (roc &gt;= 0).
        /// </summary>
        private static byte[] ComputeTag(HMACSHA1 mac, byte[] data, int length, long roc)
        {
            // The ROC, when present, is written as 4 bytes after the authenticated bytes.
            byte[] input = new byte[length + (roc >= 0 ? 4 : 0)];
            BitAssistant.Copy(data, 0, input, 0, length);
            if (roc >= 0)
            {
                Binary.ToBytes32(roc, false, input, length);
            }
            // The lock serializes calls to the same HMACSHA1 instance, which keeps internal state
            // while hashing.
            lock (mac)
            {
                return mac.ComputeHash(input);
            }
        }

        /// <summary>
        /// Compares the first tagLength bytes of the 20-byte hash with the received tag. Every byte
        /// is compared, with no early exit on a mismatch.
        /// </summary>
        private static bool TagsMatch(byte[] computed, byte[] data, int offset, int tagLength)
        {
            int difference = 0;
            for (int i = 0; i < tagLength; i++)
            {
                difference |= computed[i] ^ data[offset + i];
            }
            return difference == 0;
        }

        /// <summary>
        /// Key derivation (RFC 3711 section 4.3.1) with the AES-CM pseudo-random function.
        /// </summary>
        private static byte[] Derive(byte[] masterKey, byte[] masterSalt, byte label, int length)
        {
            // The 14-byte salt fills the first 14 bytes, and the last two bytes start at 0 as the
            // block counter. With a key derivation rate of 0, only the label is mixed in.
            byte[] counter = new byte[16];
            BitAssistant.Copy(masterSalt, 0, counter, 0, 14);
            counter[7] ^= label;
            byte[] output = new byte[length];
            SrtpCipher.Keystream(masterKey, counter, output, 0, length);
            return output;
        }

        /// <summary>
        /// AES-128 in counter mode with the SRTP IV: session salt XOR SSRC XOR packet index.
        /// </summary>
        private class SrtpCipher
        {
            private byte[] Key;
            private byte[] Salt;

            public SrtpCipher(byte[] key, byte[] salt)
            {
                Key = key;
                Salt = salt;
            }

            public void Transform(byte[] data, int offset, int length, long ssrc, long index)
            {
                // The IV is built as the session salt, with the SSRC XORed into bytes 4 to 7 and
                // the 48-bit index into bytes 8 to 13. For example, index 65541 sets bytes 8 to 13
                // to 00 00 00 01 00 05.
                byte[] counter = new byte[16];
                BitAssistant.Copy(Salt, 0, counter, 0, 14);
                for (int i = 0; i < 4; i++)
                {
                    counter[4 + i] ^= (byte)(ssrc >> (24 - 8 * i));
                }
                for (int i = 0; i < 6; i++)
                {
                    counter[8 + i] ^= (byte)(index >> (40 - 8 * i));
                }
                // Transform XORs the data with the keystream, so the same call encrypts and
                // decrypts.
                byte[] keystream = new byte[length];
                Keystream(Key, counter, keystream, 0, length);
                for (int i = 0; i < length; i++)
                {
                    data[offset + i] ^= keystream[i];
                }
            }

            public static void Keystream(byte[] key, byte[] counter, byte[] output, int offset, int length)
            {
                using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
                {
                    // Encrypting one counter block at a time with ECB and no padding builds
                    // counter mode from AES.
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    aes.Key = key;
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] block = new byte[16];
                        for (int position = 0; position < length; position += 16)
                        {
                            encryptor.TransformBlock(counter, 0, 16, block, 0);
                            // Only the part of the last block that is needed is copied. For
                            // example, a length of 20 takes 16 bytes and then 4.
                            BitAssistant.Copy(block, 0, output, offset + position, Math.Min(16, length - position));
                            // The last two bytes form the block counter.
                            for (int i = 15; i >= 14; i--)
                            {
                                // Byte 15 carries into byte 14 only when it wraps to 0, and the
                                // carry stops at byte 14.
                                if (++counter[i] != 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
