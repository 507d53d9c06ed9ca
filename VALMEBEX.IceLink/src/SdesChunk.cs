using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an RTCP SDES chunk.
    /// </summary>
    public class SdesChunk
    {
        private static ILog _log = Log.GetLogger(typeof(SdesChunk));

        /// <summary>
        /// The fixed payload header length.
        /// </summary>
        public static int FixedPayloadHeaderLength
        {
            get
            {
                return 4;
            }
        }

        /// <summary>
        /// The underlying data buffer.
        /// </summary>
        public DataBuffer DataBuffer
        {
            get;
            private set;
        }

        /// <summary>
        /// The synchronization source this chunk is about.
        /// </summary>
        public long SynchronizationSource
        {
            get
            {
                return DataBuffer.Read32(0);
            }
            set
            {
                DataBuffer.Write32(value, 0);
            }
        }

        /// <summary>
        /// The chunk items.
        /// </summary>
        public SdesItem[] SourceDescriptionItems
        {
            get;
            private set;
        }

        /// <summary>
        /// The length of the chunk.
        /// </summary>
        internal int Length
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Parses the given SDES chunk.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        public SdesChunk(DataBuffer buffer)
            : this(buffer, 0)
        {
        }

        /// <summary>
        /// Parses the given SDES chunk at the given offset.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        /// <param name="offset">The offset.</param>
        internal SdesChunk(DataBuffer buffer, int offset)
        {
            // Remembers where this chunk starts so Length and the stored subset are measured from
            // the chunk start, not from the end of the last item.
            int chunkOffset = offset;

            // This check compares the whole buffer length, not what is left after offset, so a
            // short chunk at a nonzero offset can still get past it.
            if (buffer.Length < FixedPayloadHeaderLength)
            {
                throw new Exception(string.Format(
                    "DataBuffer must be at least {0} bytes for an SDES chunk.",
                    FixedPayloadHeaderLength.ToString()));
            }

            // The first 4 bytes hold the synchronization source; items start right after them.
            offset += FixedPayloadHeaderLength;

            List<SdesItem> sdesItemList = new List<SdesItem>();
            while (offset < buffer.Length)
            {
                var itemOffset = offset;
                int type = buffer.Read8(offset);
                offset++;

                // Type 0 ends the item list. The chunk is then padded to the next 32-bit boundary,
                // and that padding counts in Length.
                if (type == 0)
                {
                    // END
                    int octetsRemainingInWord = 4 - (offset % 4);
                    // If offset is already word-aligned the formula gives 4, so this maps it to 0.
                    // For example, offset 11 gives 1 padding octet and offset 12 gives none.
                    octetsRemainingInWord = octetsRemainingInWord == 4 ? 0 : octetsRemainingInWord;

                    // Length covers the header, the items, the end octet and the padding. The
                    // control frame steps from chunk to chunk by this value.
                    Length = (offset + octetsRemainingInWord) - chunkOffset;
                    
                    break;
                }
                else
                {
                    if (offset >= buffer.Length)
                    {
                        _log.Warn(string.Format(
                            "Malformed SDES chunk of type {0}.",
                            type.ToString()));
                        break;
                    }

                    int length = (int)buffer.Read8(offset);
                    offset++;

                    // The check uses ">=", so the item must leave at least one byte after it for
                    // the end octet. A malformed item stops parsing, and Length then stays 0.
                    if (offset + length >= buffer.Length)
                    {
                        _log.Warn(string.Format(
                            "Malformed SDES chunk of type {0} and length {1}.",
                            type.ToString(),
                            length.ToString()));
                        break;
                    }

                    // Each item keeps its 2-byte type/length header, so SdesItem can read Type and
                    // Length from its own buffer.
                    sdesItemList.Add(new SdesItem(buffer.Subset(itemOffset, 2 + length)));

                    offset += length;
                }
            }

            SourceDescriptionItems = sdesItemList.ToArray();
            DataBuffer = buffer.Subset(chunkOffset, Length);
        }

        /// <summary>
        /// Constructs an SDES chunk for the given synchronization source and description item.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="sourceDescriptionItem">The source description item.</param>
        public SdesChunk(long synchronizationSource, SdesItem sourceDescriptionItem)
            : this(synchronizationSource, new SdesItem[] { sourceDescriptionItem })
        {
        }

        /// <summary>
        /// Constructs an SDES chunk for the given synchronization source and description items.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="sourceDescriptionItems">The source description items.</param>
        public SdesChunk(long synchronizationSource, SdesItem[] sourceDescriptionItems)
        {
            int dataBufferSize = (int)FixedPayloadHeaderLength;
            foreach (SdesItem sdesItem in sourceDescriptionItems)
            {
                dataBufferSize += sdesItem.DataBuffer.Length;
            }
            // Always adds 1 to 4 bytes. This leaves room for a zero end octet even when the size
            // is already a multiple of 4: 4+6=10 becomes 12, and 12 becomes 16.
            dataBufferSize += 4 - (dataBufferSize % 4);

            // The buffer is only written where the header and items go, so the trailing bytes are
            // expected to be zero and act as the end marker and padding.
            DataBuffer = DataBuffer.Allocate(dataBufferSize);
            SynchronizationSource = synchronizationSource;
            SourceDescriptionItems = sourceDescriptionItems;

            int itemOffset = FixedPayloadHeaderLength;
            foreach (SdesItem sdesItem in sourceDescriptionItems)
            {
                DataBuffer.Write(sdesItem.DataBuffer, itemOffset);
                itemOffset += sdesItem.DataBuffer.Length;
            }

            Length = dataBufferSize;
        }

        /// <summary>
        /// The CNAME.
        /// </summary>
        public string CanonicalName
        {
            get
            {
                // Returns the text of the first CNAME item; null when there is none.
                foreach (SdesItem sdesItem in SourceDescriptionItems)
                {
                    if (sdesItem.Type == SdesItemType.CanonicalName)
                    {
                        return sdesItem.Text;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The MID.
        /// </summary>
        public string Mid
        {
            get
            {
                // Returns the text of the first MID item; null when there is none.
                foreach (SdesItem sdesItem in SourceDescriptionItems)
                {
                    if (sdesItem.Type == SdesItemType.Mid)
                    {
                        return sdesItem.Text;
                    }
                }
                return null;
            }
        }
    }
}
