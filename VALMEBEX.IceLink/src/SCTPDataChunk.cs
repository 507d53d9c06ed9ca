/*
 * Represents a DATA chunk: the user payload plus per-chunk send state kept alongside it. GetBytes
 * lays out a 16-byte header followed by the user data and zero padding. The header holds type,
 * U/B/E flags, length, a 32-bit TSN, a 16-bit stream identifier, a 16-bit stream sequence number
 * and a 32-bit payload protocol identifier. ParseBytes reads the same fields back at the same
 * offsets. Equality is by TSN alone, so two chunks with the same TSN compare equal whatever their
 * payload or flags.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPDataChunk : SCTPChunk
    {
        public SCTPDataChunk(bool unordered, bool beginning, bool ending, long tsn, int streamID, int ssn, long ppi, byte[] userData)
        {
            chunkType = SCTPChunkType.Data;
            Ending = ending;
            Unordered = unordered;
            Beginning = beginning;
            TSN = tsn;
            StreamIdentifier = streamID;
            StreamSequenceNumber = ssn;
            PayloadProtocolIdentifier = ppi;
            UserData = userData;
            Raised = false;
            // TransmissionTime starts at -1 and Raised at false. Acked and SendArgs keep their
            // default values until set.
            TransmissionTime = -1;
            Unrecognized = false;
        }

        public SendSCTPArgs SendArgs { get; set; }
        public bool Acked { get; set; }
        public bool Raised { get; set; }
        public bool Unordered { get; set; }
        public bool Beginning { get; set; }
        public bool Ending { get; set; }
        /// <summary>
        /// Written as 4 network-order bytes, so the values that survive a round trip run from 0 to
        /// 4294967295 (SCTPConstants.MaxTSN).
        /// </summary>
        public long TSN { get; set; }
        public int StreamIdentifier { get; set; }
        /// <summary>
        /// Written as 2 bytes, so the values that survive a round trip run from 0 to 65535.
        /// </summary>
        public int StreamSequenceNumber { get; set; }
        public long PayloadProtocolIdentifier { get; set; }
        public byte[] UserData { get; set; }
        public long TransmissionTime { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>0                   1                   2                   3
        ///0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        ///+--------+-+-+-+-+-+-+-+-+-+-------------------------------+
        ///|  Type  |X|U|B|E|^|^|^|^|            Length             |
        ///+--------+-+-+-+-+-+-+-+-+-------------------------------+
        ///|                              TSN                              |
        ///+-------------------------------+-------------------------------+
        ///|         Stream Identifier     |    Stream Sequence Number     |
        ///+-------------------------------+-------------------------------+
        ///|                  Payload Protocol Identifier                  |
        ///+---------------------------------------------------------------+
        ///                           User Data (I1-IV)                        
        ///+---------------------------------------------------------------+
        /// </remarks>
        public static byte[] GetBytes(SCTPDataChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);
            // E is bit 0, B bit 1 and U bit 2. For example, an unordered first fragment that is
            // not the last gives 4 | 2 = 6.
            byte flags = (byte)((chunk.Ending ? 1 : 0) | ((chunk.Beginning ? 1 : 0) << 1) | ((chunk.Unordered ? 1 : 0) << 2));
            bytes.Add(flags);

            bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.TSN));
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunk.StreamIdentifier));
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunk.StreamSequenceNumber));
            bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.PayloadProtocolIdentifier));
            bytes.AddRange(chunk.UserData);

            // insert length after value and before padding are added
            bytes.InsertRange(2, BitAssistant.GetShortBytesFromIntegerNetwork(bytes.Count + 2)); // +2 for the length field itself
            // The length is header plus user data, without padding. Five bytes of data give a
            // count of 19 before the insert, a length of 21, then 3 padding bytes for 24 in all.
            SCTPAuxilary.AddPadding(bytes);

            return bytes.ToArray();
        }

        /// <remarks>0                   1                   2                   3
        ///0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        ///+--------+-+-+-+-+-+-+-+-+-+-------------------------------+
        ///|  Type  |X|U|B|E|^|^|^|^|            Length             |
        ///+--------+-+-+-+-+-+-+-+-+-+-------------------------------+
        ///|                              TSN                              |
        ///+-------------------------------+-------------------------------+
        ///|         Stream Identifier     |    Stream Sequence Number     |
        ///+-------------------------------+-------------------------------+
        ///|                  Payload Protocol Identifier                  |
        ///+---------------------------------------------------------------+
        ///                           User Data (I1-IV)                        
        ///+---------------------------------------------------------------+
        /// </remarks>
        public static SCTPDataChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Flag bits are read from the same positions GetBytes writes them to; other bits
                // of the flags byte are ignored.
                bool ending = (bytes[1] & 1) == 1;
                bool beginning = (bytes[1] & 2) == 2;
                bool unordered = (bytes[1] & 4) == 4;
                int chunkLen = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                long tsn = BitAssistant.ToLongFromIntegerNetwork(bytes, 4);
                int sid = BitAssistant.ToIntegerFromShortNetwork(bytes, 8);
                int ssn = BitAssistant.ToIntegerFromShortNetwork(bytes, 10);
                long ppi = BitAssistant.ToLongFromIntegerNetwork(bytes, 12);
                // A chunkLen below 16 makes the size negative and ends in the catch; a length of
                // exactly 16 gives empty user data.
                byte[] userData = new byte[chunkLen - 16];
                BitAssistant.Copy(bytes, 16, userData, 0, chunkLen - 16);
                // Padding is included so the caller moves past this chunk: a length of 21 gives
                // 24.
                offsetPlus = chunkLen + SCTPAuxilary.CalculatePaddingBytes(chunkLen);
                return new SCTPDataChunk(unordered, beginning, ending, tsn, sid, ssn, ppi, userData);
            }
            catch (System.Exception)
            {
                Log.Warn("Could not parse SCTP Data chunk");
                offsetPlus = 0;
                return null;
            }
        }

        public override bool Equals(object other)
        {
            try
            {
                // Only TSN is compared. A null or non-DATA argument makes the member access or
                // cast throw, which is caught and reported as not equal.
                if (TSN == ((SCTPDataChunk)other).TSN)
                {
                    return true;
                }

                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            // Prints just the TSN, for example "42".
            return TSN.ToString();
        }
    }
}
