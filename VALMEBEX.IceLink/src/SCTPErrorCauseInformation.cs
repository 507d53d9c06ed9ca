/*
 * Concrete error causes, each pairing a constructor that fixes causeCode with a serializer and a
 * parser. Serializers write the code and length in network order, followed by the cause body.
 * Parsers receive bytes that start at the cause's own code, as copied by
 * SCTPErrorCause.ParseBytes, and report how many bytes the cause took. Several parsers return a
 * fixed size without reading the length field. Parse failures return null with offsetPlus 0.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPInvalidStreamIdentifier : SCTPErrorCause
    {
        public SCTPInvalidStreamIdentifier(int streamIdentifier)
        {
            causeCode = 1;
            StreamIdentifier = streamIdentifier;
        }

        public int StreamIdentifier { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>
        /// Cause Code:        16 bits (unsigned integer)
        /// Cause Length:      16 bits (unsigned integer)
        /// Stream Identifier:        (unsigned integer)
        /// </remarks>
        public static byte[] GetBytes(SCTPInvalidStreamIdentifier cause)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.causeCode));
            // A length of 8 counts the code, the length, the 2-byte identifier and 2 trailing
            // bytes. AddPadding fills those trailing bytes with zeros after the first 6.
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(8)); // 8 := length, type is implicit
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.StreamIdentifier));
            SCTPAuxilary.AddPadding(bytes);

            return bytes.ToArray();
        }

        public static SCTPInvalidStreamIdentifier ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The identifier sits at offset 4. Neither the length field nor the 2 bytes after
                // the identifier are read, and 8 is always reported as consumed.
                int sid = BitAssistant.ToIntegerFromShortNetwork(bytes, 4);
                offsetPlus = 8;
                Log.DebugFormat("SCTP Error: invalid stream identifier: {0}.", sid.ToString());
                return new SCTPInvalidStreamIdentifier(sid);
            }
            catch (System.Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }

    internal class SCTPMissingMandatoryParameter : SCTPErrorCause
    {
        public SCTPMissingMandatoryParameter(int[] missingParameters)
        {
            causeCode = 2;
            MissingParameters = missingParameters;
        }

        public int[] MissingParameters { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>
        /// Cause Code:        16 bits (unsigned integer)
        /// Cause Length:      16 bits (unsigned integer)
        /// Number of missing parameters:  32 bits (unsigned integer)
        /// Missing Parameter Type #1:    16 bits (unsigned integer)
        /// Missing Parameter Type #2:    16 bits (unsigned integer)
        /// Missing Parameter Type #n:    16 bits (unsigned integer)
        /// </remarks>
        public static byte[] GetBytes(SCTPMissingMandatoryParameter cause)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.causeCode));
            // MissingParameters must be non-null, since its Length is read directly.
            int numParameters = cause.MissingParameters.Length;
            // The length is 8 + 2n, without padding. Three parameters give 14, and AddPadding then
            // brings the cause to 16 bytes; no parameters give 8.
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(8 + (2 * numParameters)));
            // The count is written as a full 32-bit field ahead of the 16-bit parameter types.
            bytes.AddRange(BitAssistant.GetIntegerBytesNetwork(numParameters));
            for (int i = 0; i < numParameters; i++)
            {
                bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.MissingParameters[i]));
            }
            SCTPAuxilary.AddPadding(bytes);

            return bytes.ToArray();
        }

        public static SCTPMissingMandatoryParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Read as a signed int, so a count with the top bit set comes out negative and is
                // rejected below.
                int numParameters = BitAssistant.ToIntegerNetwork(bytes, 4);
                // The upper bound keeps the loop inside the copied buffer. It is measured against
                // all bytes from the cause start to the end of the input, not against the cause's
                // length field.
                if (numParameters < 0 || numParameters > (bytes.Length - 8) / 2)
                {
                    offsetPlus = 0;
                    return null;
                }
                int[] missingParameters = new int[numParameters];
                System.Text.StringBuilder s = new System.Text.StringBuilder(); // logging info
                for (int i = 0; i < numParameters; i++)
                {
                    missingParameters[i] = BitAssistant.ToIntegerFromShortNetwork(bytes, 8 + (i * 2));
                    s.Append(missingParameters[i]);
                    if (i < numParameters - 1)
                    {
                        s.Append(", ");
                    }
                }
                Log.Debug("SCTP Error: missing mandatory parameters " + s);

                // The consumed size comes from the length field plus padding: a length of 14 gives
                // 16.
                int chunkLen = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                offsetPlus = chunkLen + SCTPAuxilary.CalculatePaddingBytes(chunkLen);
                return new SCTPMissingMandatoryParameter(missingParameters);
            }
            catch (System.Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }

    internal class SCTPStaleCookieError : SCTPErrorCause
    {
        public SCTPStaleCookieError(long? staleTime)
        {
            causeCode = 3;
            // A null staleness is stored as 0.
            MeasureOfStaleness = staleTime.HasValue ? staleTime.Value : 0;
            Log.DebugFormat("SCTP Error: stale cookie by {0}", staleTime.ToString());
        }

        public long MeasureOfStaleness { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>
        /// Cause Code:        16 bits (unsigned integer)
        /// Cause Length:      16 bits (unsigned integer)
        /// Measure of Staleness:32 bits (unsigned integer)
        /// </remarks>
        public static byte[] GetBytes(SCTPStaleCookieError cause)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.causeCode));
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(8)); // 8 := length, type is implicit
            // The staleness fills 4 bytes, so with the 4-byte header the cause is exactly 8 bytes
            // and needs no padding.
            bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(cause.MeasureOfStaleness));

            return bytes.ToArray();
        }

        public static SCTPStaleCookieError ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // A fixed 8 bytes is consumed; the length field is not consulted.
                offsetPlus = 8;
                return new SCTPStaleCookieError(BitAssistant.ToLongFromIntegerNetwork(bytes, 4));
            }
            catch (System.Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }

    internal class SCTPOutOfResource : SCTPErrorCause
    {
        public SCTPOutOfResource()
        {
            causeCode = 4;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>
        /// Cause Code:        16 bits (unsigned integer)
        /// Cause Length:      16 bits (unsigned integer)
        /// </remarks>
        public static byte[] GetBytes(SCTPOutOfResource cause)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.causeCode));
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(4)); // 4 := length, type is implicit
            // This message is logged when the cause is serialized, not when it is parsed.
            Log.Debug("SCTP Error: out of resource.");
            return bytes.ToArray();
        }

        public static SCTPOutOfResource ParseBytes(byte[] bytes, out int offsetPlus)
        {
            // The input is not read; 4 bytes are reported whatever the length field says.
            offsetPlus = 4;
            return new SCTPOutOfResource();
        }
    }

    internal class SCTPUnresolvableAddress : SCTPErrorCause
    {
        public SCTPUnresolvableAddress(SCTPTLVParameter address)
        {
            causeCode = 5;
            Address = address;
        }

        public SCTPTLVParameter Address { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>
        /// Cause Code:        16 bits (unsigned integer)
        /// Cause Length:      16 bits (unsigned integer)
        /// Unresolvable Address: Variable Length 
        /// </remarks>
        public static byte[] GetBytes(SCTPUnresolvableAddress cause)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.causeCode));

            byte[] addressBytes = cause.Address.GetBytes();
            // The length is the serialized address plus the 4-byte cause header, and no padding is
            // appended here.
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(addressBytes.Length + 4));
            bytes.AddRange(addressBytes);

            return bytes.ToArray();
        }

        public static SCTPUnresolvableAddress ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int additionalOffset = 4;
                // The address parameter starts after the 4-byte cause header. Its parser reports
                // its own size in offsetPlus, and the next line adds the 4 header bytes to that.
                SCTPUnresolvableAddress cause = new SCTPUnresolvableAddress(SCTPTLVParameter.ParseBytes(bytes, additionalOffset, out offsetPlus));
                offsetPlus = additionalOffset + offsetPlus;
                Log.Debug("SCTP Error: unresolvable address.");
                return cause;
            }
            catch (System.Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }

    internal class SCTPUnrecognizedChunkType : SCTPErrorCause
    {
        public SCTPUnrecognizedChunkType(SCTPChunk unrecognizedChunk)
        {
            causeCode = 6;
            UnrecognizedChunk = unrecognizedChunk;
        }

        public SCTPChunk UnrecognizedChunk { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>
        /// Cause Code:        16 bits (unsigned integer)
        /// Cause Length:      16 bits (unsigned integer)
        /// Unrecognized Chunk: Variable Length
        /// </remarks>
        public static byte[] GetBytes(SCTPUnrecognizedChunkType cause)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.causeCode));
            // If the chunk can't be serialized, the exception is logged and the result holds only
            // the 2-byte cause code, with no length field.
            try
            {
                byte[] chunkBytes = cause.UnrecognizedChunk.GetBytes();
                // The length is the embedded chunk's size plus 4; for example, a 4-byte chunk
                // gives 8.
                bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunkBytes.Length + 4));
                bytes.AddRange(chunkBytes);
            }
            catch (System.Exception)
            {
                Log.Debug("SCTP: could not process bytes of an unknown chunk");
            }

            return bytes.ToArray();
        }

        public static SCTPUnrecognizedChunkType ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The embedded chunk begins right after the 4-byte cause header. If it comes back
                // null, reading Type below throws and the catch returns null.
                SCTPUnrecognizedChunkType cause = new SCTPUnrecognizedChunkType(SCTPChunk.ParseBytes(bytes, 4, out offsetPlus));
                int causeType = cause.UnrecognizedChunk.Type;
                Log.DebugFormat("SCTP Error: unrecognized chunk type: {0}", causeType.ToString());
                offsetPlus = offsetPlus + 4; // + cause header length
                return cause;
            }
            catch (System.Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }

    internal class SCTPInvalidMandatoryParameter : SCTPErrorCause
    {
        public SCTPInvalidMandatoryParameter()
        {
            causeCode = 7;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>
        ///  0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +---------------------------------------------------------------+
        /// |    Cause Code = 0x0007        |           Cause Length        |
        /// +---------------------------------------------------------------+
        /// </remarks>
        public static byte[] GetBytes(SCTPInvalidMandatoryParameter cause)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(cause.causeCode));
            // A header-only cause of exactly 4 bytes, with no body.
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(4)); // 4 := length, type is implicit
            return bytes.ToArray();
        }

        /// <remarks>
        ///  0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +---------------------------------------------------------------+
        /// |    Cause Code = 0x0007        |           Cause Length        |
        /// +---------------------------------------------------------------+    
        /// </remarks>
        public static SCTPInvalidMandatoryParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            // A fixed 4 bytes is consumed, and no byte of the input is read.
            offsetPlus = 4;
            Log.Debug("SCTP Error: invalid mandatory parameter.");
            return new SCTPInvalidMandatoryParameter();
        }
    }
}
