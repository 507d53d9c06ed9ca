namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an RTCP SDES control frame.
    /// </summary>
    public class SdesControlFrame : MediaControlFrame
    {
        /// <summary>
        /// Returns the registered payload type.
        /// </summary>
        public static int RegisteredPayloadType
        {
            get
            {
                // 202 is the RTCP SDES packet type.
                return 202;
            }
        }

        /// <summary>
        /// The fixed payload header length.
        /// </summary>
        public static int FixedPayloadHeaderLength
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// The number of chunks.
        /// </summary>
        public int SourceCount
        {
            get
            {
                // The source count lives in the low 5 bits of the first header byte, so at most 31
                // chunks can be counted.
                return Byte1Last5Bits;
            }
            private set
            {
                Byte1Last5Bits = value;
            }
        }

        /// <summary>
        /// The chunks of the control frame.
        /// </summary>
        public SdesChunk[] Chunks
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructs an empty RTCP SDES frame.
        /// </summary>
        public SdesControlFrame()
            : this(new SdesChunk[] { })
        {
        }

        /// <summary>
        /// Parses an RTCP SDES frame from the given data buffer.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        public SdesControlFrame(DataBuffer buffer)
            : base(buffer)
        {
            // Sets the type on the parsed header whatever value the buffer held.
            PayloadType = RegisteredPayloadType;

            int sourceCount = SourceCount;
            int chunkIndex = 0;
            // Chunks follow the 4-byte RTCP common header.
            int chunkOffset = 4;
            var chunks = new SdesChunk[sourceCount];
            while (chunkIndex < sourceCount)
            {
                // Each chunk is parsed from the shared buffer at a running offset. A chunk that
                // parses with Length 0 would make the next chunk re-read the same bytes.
                var chunk = new SdesChunk(buffer, chunkOffset);
                chunks[chunkIndex] = chunk;
                chunkOffset += chunk.Length;
                chunkIndex++;
            }

            Chunks = chunks;
        }

        /// <summary>
        /// Constructs an RTCP SDES frame from the given chunk.
        /// </summary>
        /// <param name="chunk">The chunk.</param>
        public SdesControlFrame(SdesChunk chunk)
            : this(chunk == null ? null : new SdesChunk[] { chunk })
        {
        }

        /// <summary>
        /// Constructs an RTCP SDES frame from the given chunks.
        /// </summary>
        /// <param name="chunks">The chunks.</param>
        public SdesControlFrame(SdesChunk[] chunks)
        {
            Chunks = chunks;

            int dataBufferSize = MediaControlFrame.FixedHeaderLength;
            // Chunk buffers are already padded to 32-bit words, so the payload length stays
            // word-aligned.
            foreach (SdesChunk chunk in chunks)
            {
                dataBufferSize += chunk.DataBuffer.Length;
            }

            DataBuffer = DataBuffer.Allocate(dataBufferSize);
            // Must be set after DataBuffer is allocated, because these setters write into the
            // header bytes.
            SourceCount = chunks.Length;
            PayloadType = RegisteredPayloadType;
            // Written in bytes here; whether the base converts it to 32-bit words is up to the
            // MediaControlFrame setter.
            PayloadLengthWithPadding = dataBufferSize - MediaControlFrame.FixedHeaderLength;

            int chunkOffset = MediaControlFrame.FixedHeaderLength;
            foreach (SdesChunk chunk in chunks)
            {
                DataBuffer.Write(chunk.DataBuffer, chunkOffset);
                chunkOffset += chunk.DataBuffer.Length;
            }
        }
    }
}
