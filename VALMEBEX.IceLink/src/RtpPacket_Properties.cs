/*
 * Gives RtpPacket lazily cached, write-through access to the RTP header fields held in its Buffer.
 * Each field getter reads its bits from the buffer on first use and keeps the value in a backing
 * field that is marked unread by -1 or by a false Valid flag. Each setter writes to the buffer
 * first, then updates that cache. Offsets and lengths are derived in a chain: contributing sources
 * start at byte 12, the header extension follows them, and the payload follows the whole header.
 * Setters that change a section's size go through the ResizeFor helpers, which grow or shrink
 * Buffer and rewrite the matching count field.
 */
using VALMEBEX.IceLink.Rtp;
using System;
using System.Linq;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an RTP packet.
    /// </summary>
    public partial class RtpPacket
    {
        /// <summary>
        /// -1 marks the version as not yet read; a parsed two-bit version is 0 to 3, so it never
        /// collides with the sentinel.
        /// </summary>
        private int _Version = -1;
        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public int Version
        {
            get
            {
                if (_Version == -1)
                {
                    // Reads the two-bit version field at the start of byte 0; Wrap relies on this
                    // returning 2 for a packet it accepts.
                    _Version = Buffer.Read2(0, 0);
                }
                return _Version;
            }
            set
            {
                // Comparing with the cache skips a redundant buffer write; while the cache still
                // holds -1, any real value differs, so the first set always writes.
                if (_Version != value)
                {
                    Buffer.Write2(value, 0, 0);
                    _Version = value;
                }
            }
        }

        private bool _Padding;
        /// <summary>
        /// A bool has no spare value meaning "unread", so this flag records whether _Padding has
        /// been loaded from the buffer.
        /// </summary>
        private bool _PaddingValid;
        /// <summary>
        /// Gets a value indicating whether [padding].
        /// </summary>
        /// <value><c>true</c> if [padding]; otherwise, <c>false</c>.</value>
        public bool Padding
        {
            get
            {
                if (!_PaddingValid)
                {
                    _Padding = Buffer.Read1(0, 2);
                    _PaddingValid = true;
                }
                return _Padding;
            }
            set
            {
                // Writes whenever the cache was never loaded, even if the value matches the
                // default false, so the buffer bit is brought in line on the first set.
                if (!_PaddingValid || _Padding != value)
                {
                    Buffer.Write1(value, 0, 2);
                    _Padding = value;
                    _PaddingValid = true;
                }
            }
        }

        private int _PaddingLength = -1;
        /// <summary>
        /// Gets the padding length.
        /// </summary>
        /// <value>The padding length.</value>
        public int PaddingLength
        {
            get
            {
                if (_PaddingLength == -1)
                {
                    // In RTP the last byte of a padded packet holds the padding count, so it is
                    // read at Buffer.Length - 1; without the padding bit the length is 0. Example:
                    // a 100-byte buffer ending in 4 gives 4.
                    _PaddingLength = Padding ? Buffer.Read8(Buffer.Length - 1) : 0;
                }
                return _PaddingLength;
            }
            private set
            {
                if (_PaddingLength != value)
                {
                    // The padding bit follows the length: any positive length sets it, and zero
                    // clears it.
                    Padding = value > 0;
                    for (var i = 0; i < value; i++)
                    {
                        // Fills the last value bytes with zeros except the final byte, which
                        // carries the count. Example: value 3 writes 0, 0, 3 into the last three
                        // bytes.
                        Buffer.Write8(i < value - 1 ? 0 : value, Buffer.Length - value + i);
                    }
                }
            }
        }

        private bool _Extension;
        private bool _ExtensionValid;
        /// <summary>
        /// Gets a value indicating whether this <see cref="RtpPacket"/> is extension.
        /// </summary>
        /// <value><c>true</c> if extension; otherwise, <c>false</c>.</value>
        public bool Extension
        {
            get
            {
                if (!_ExtensionValid)
                {
                    _Extension = Buffer.Read1(0, 3);
                    _ExtensionValid = true;
                }
                return _Extension;
            }
            private set
            {
                // Private because flipping the flag alone would not insert or remove extension
                // bytes; ResizeForHeaderExtension sets it after resizing.
                if (!_ExtensionValid || _Extension != value)
                {
                    Buffer.Write1(value, 0, 3);
                    _Extension = value;
                    _ExtensionValid = true;
                }
            }
        }

        private int _ContributingSourceCount = -1;
        /// <summary>
        /// Gets the contributing source count.
        /// </summary>
        /// <value>The contributing source count.</value>
        public int ContributingSourceCount
        {
            get
            {
                if (_ContributingSourceCount == -1)
                {
                    // Reads the four-bit count field in byte 0, so the result is 0 to 15 sources.
                    _ContributingSourceCount = Buffer.Read4(0, 4);
                }
                return _ContributingSourceCount;
            }
            private set
            {
                // The setter is private so the count changes only through
                // ResizeForContributingSources, which also adjusts the buffer length.
                if (_ContributingSourceCount != value)
                {
                    Buffer.Write4(value, 0, 4);
                    _ContributingSourceCount = value;
                }
            }
        }

        private bool _Marker;
        private bool _MarkerValid;
        /// <summary>
        /// Gets a value indicating whether this <see cref="RtpPacket"/> is marker.
        /// </summary>
        /// <value><c>true</c> if marker; otherwise, <c>false</c>.</value>
        public bool Marker
        {
            get
            {
                if (!_MarkerValid)
                {
                    // Marker bit at the start of byte 1.
                    _Marker = Buffer.Read1(1, 0);
                    _MarkerValid = true;
                }
                return _Marker;
            }
            set
            {
                if (!_MarkerValid || _Marker != value)
                {
                    Buffer.Write1(value, 1, 0);
                    _Marker = value;
                    _MarkerValid = true;
                }
            }
        }

        private int _PayloadType = -1;
        /// <summary>
        /// Gets the type of the payload.
        /// </summary>
        /// <value>The type of the payload.</value>
        public int PayloadType
        {
            get
            {
                if (_PayloadType == -1)
                {
                    // Seven-bit payload type after the marker in byte 1, so 0 to 127; Wrap rejects
                    // 72 to 85.
                    _PayloadType = Buffer.Read7(1, 1);
                }
                return _PayloadType;
            }
            set
            {
                if (_PayloadType != value)
                {
                    Buffer.Write7(value, 1, 1);
                    _PayloadType = value;
                }
            }
        }

        private int _SequenceNumber = -1;
        /// <summary>
        /// Gets the sequence number.
        /// </summary>
        /// <value>The sequence number.</value>
        public int SequenceNumber
        {
            get
            {
                if (_SequenceNumber == -1)
                {
                    // 16-bit sequence number at bytes 2 and 3, so cached values are 0 to 65535 and
                    // never match the -1 sentinel.
                    _SequenceNumber = Buffer.Read16(2);
                }
                return _SequenceNumber;
            }
            set
            {
                if (_SequenceNumber != value)
                {
                    Buffer.Write16(value, 2);
                    _SequenceNumber = value;
                }
            }
        }

        private long _Timestamp = -1;
        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        public long Timestamp
        {
            get
            {
                if (_Timestamp == -1)
                {
                    // 32-bit timestamp at bytes 4 to 7; a long holds the full unsigned range and
                    // leaves -1 free as the unread marker.
                    _Timestamp = Buffer.Read32(4);
                }
                return _Timestamp;
            }
            set
            {
                if (_Timestamp != value)
                {
                    Buffer.Write32(value, 4);
                    _Timestamp = value;
                }
            }
        }

        private long _SynchronizationSource = -1;
        /// <summary>
        /// Gets the synchronization source.
        /// </summary>
        /// <value>The synchronization source.</value>
        public long SynchronizationSource
        {
            get
            {
                if (_SynchronizationSource == -1)
                {
                    // 32-bit synchronization source at bytes 8 to 11, held in a long for the same
                    // reason as the timestamp.
                    _SynchronizationSource = Buffer.Read32(8);
                }
                return _SynchronizationSource;
            }
            set
            {
                if (_SynchronizationSource != value)
                {
                    Buffer.Write32(value, 8);
                    _SynchronizationSource = value;
                }
            }
        }

        /// <summary>
        /// Gets the contributing sources offset.
        /// </summary>
        /// <value>The contributing sources offset.</value>
        public int ContributingSourcesOffset
        {
            get
            {
                // Contributing source identifiers start right after the 12-byte fixed header.
                return FixedHeaderLength;
            }
        }

        /// <summary>
        /// Gets the contributing sources length.
        /// </summary>
        /// <value>The contributing sources length.</value>
        public int ContributingSourcesLength
        {
            get
            {
                // Each contributing source is a 32-bit identifier. Example: a count of 3 gives 12
                // bytes.
                return ContributingSourceCount * 4;
            }
        }

        private long[] _ContributingSources;
        /// <summary>
        /// Gets the contributing sources.
        /// </summary>
        /// <value>The contributing sources.</value>
        public long[] ContributingSources
        {
            get
            {
                if (_ContributingSources == null)
                {
                    var offset = ContributingSourcesOffset;
                    // Reads ContributingSourceCount identifiers, four bytes apart, starting at
                    // byte 12.
                    var contributingSources = new long[ContributingSourceCount];
                    for (var i = 0; i < ContributingSourceCount; i++)
                    {
                        var contributingSource = 0l;
                        if (Buffer.TryRead32(offset, out contributingSource))
                        {
                            offset += 4;
                            contributingSources[i] = contributingSource;
                        }
                        else
                        {
                            // A buffer too short for the declared count yields null; nothing is
                            // cached, so the next access reads again.
                            Log.Error("Could not read contributing source from buffer.");
                            return null;
                        }
                    }
                    _ContributingSources = contributingSources;
                }
                return _ContributingSources;
            }
            set
            {
                if (value == null)
                {
                    // Null is treated as an empty list, which removes the section and sets the
                    // count to 0.
                    value = new long[0];
                }
                // Reference comparison: assigning the cached array itself does nothing, while a
                // different array with equal contents is still rewritten.
                if (_ContributingSources != value)
                {
                    // Resizing first updates the count and makes room, so the writes below land
                    // inside the buffer.
                    ResizeForContributingSources(value.Length);
                    var offset = ContributingSourcesOffset;
                    for (var i = 0; i < value.Length; i++)
                    {
                        Buffer.Write32(value[i], offset);
                        offset += 4;
                    }
                    _ContributingSources = value;
                }
            }
        }

        /// <summary>
        /// Gets the header extension offset.
        /// </summary>
        /// <value>The header extension offset.</value>
        public int HeaderExtensionOffset
        {
            get
            {
                // The extension preamble sits directly after the sources. Example: 2 sources put
                // it at 12 + 8 = 20.
                return ContributingSourcesOffset + ContributingSourcesLength;
            }
        }

        private int _HeaderExtensionId = -1;
        /// <summary>
        /// Gets the header extension id.
        /// </summary>
        /// <value>The header extension id.</value>
        public int HeaderExtensionId
        {
            get
            {
                if (_HeaderExtensionId == -1)
                {
                    // Reads the 16-bit field at the start of the extension preamble; gives 0 when
                    // the extension bit is clear.
                    _HeaderExtensionId = Extension ? Buffer.Read16(HeaderExtensionOffset) : 0;
                }
                return _HeaderExtensionId;
            }
            set
            {
                if (_HeaderExtensionId != value)
                {
                    // Keeps the current data length but marks the extension present before the id
                    // is written.
                    ResizeForHeaderExtension(true, HeaderExtensionLength, HeaderExtensionOffset);
                    Buffer.Write16(value, HeaderExtensionOffset);
                    _HeaderExtensionId = value;
                }
            }
        }

        private int _HeaderExtensionLength = -1;
        /// <summary>
        /// Gets the length of the header extension.
        /// </summary>
        /// <value>The length of the header extension.</value>
        public int HeaderExtensionLength
        {
            get
            {
                if (_HeaderExtensionLength == -1)
                {
                    // The wire field counts 32-bit words, so it is multiplied by 4 to give bytes.
                    // Example: a field of 3 gives 12 bytes.
                    _HeaderExtensionLength = Extension ? Buffer.Read16(HeaderExtensionOffset + 2) * 4 : 0;
                }
                return _HeaderExtensionLength;
            }
            private set
            {
                if (_HeaderExtensionLength != value)
                {
                    // Converts bytes back to words; a length that is not a multiple of 4 loses the
                    // remainder.
                    Buffer.Write16(value / 4, HeaderExtensionOffset + 2);
                    _HeaderExtensionLength = value;
                }
            }
        }

        private DataBuffer _HeaderExtension;
        /// <summary>
        /// Gets or sets the header extension.
        /// </summary>
        /// <value>The header extension.</value>
        public DataBuffer HeaderExtension
        {
            get
            {
                if (_HeaderExtension == null)
                {
                    // The subset begins at the extension's own offset and covers the four-byte
                    // preamble and the HeaderExtensionLength bytes of data after it.
                    _HeaderExtension = Extension ? Buffer.Subset(HeaderExtensionOffset, 4 + HeaderExtensionLength) : null;
                }
                return _HeaderExtension;
            }
            set
            {
                if (_HeaderExtension != value)
                {
                    if (value == null)
                    {
                        // Null removes the extension: the extension bit is cleared and the buffer
                        // shrinks by the old data length.
                        ResizeForHeaderExtension(false, 0, HeaderExtensionOffset);
                    }
                    else
                    {
                        // Resizes the extension section by the difference between value.Length and
                        // the old data length, then copies the bytes in at the extension offset.
                        ResizeForHeaderExtension(true, value.Length, HeaderExtensionOffset);
                        Buffer.Write(value, HeaderExtensionOffset);
                    }
                    _HeaderExtension = value;
                }
            }
        }

        /// <summary>
        /// Gets the length of the variable header.
        /// </summary>
        /// <value>The length of the variable header.</value>
        public int VariableHeaderLength
        {
            get
            {
                // Contributing source bytes plus, when the extension bit is set, the 4-byte
                // preamble and its data.
                return ContributingSourcesLength + (Extension ? 4 + HeaderExtensionLength : 0);
            }
        }

        /// <summary>
        /// Gets the length of the header.
        /// </summary>
        /// <value>The length of the header.</value>
        public int HeaderLength
        {
            get
            {
                // Example: 2 sources and a 12-byte extension give 12 + 8 + 4 + 12 = 36.
                return FixedHeaderLength + VariableHeaderLength;
            }
        }

        /// <summary>
        /// Gets the fixed header length.
        /// </summary>
        /// <value>The fixed header length.</value>
        public static int FixedHeaderLength
        {
            get
            {
                return 12;
            }
        }

        private DataBuffer _Header;
        /// <summary>
        /// Gets the header.
        /// </summary>
        /// <value>The header.</value>
        public DataBuffer Header
        {
            get
            {
                // The cached subset is rebuilt whenever the header length has changed, such as
                // after adding sources or an extension.
                if (_Header == null || _Header.Length != HeaderLength)
                {
                    _Header = Buffer.Subset(0, HeaderLength);
                }
                return _Header;
            }
        }

        /// <summary>
        /// Gets the payload offset.
        /// </summary>
        /// <value>The payload offset.</value>
        public int PayloadOffset
        {
            get
            {
                return HeaderLength;
            }
        }

        /// <summary>
        /// Gets the length of the payload.
        /// </summary>
        /// <value>The length of the payload.</value>
        public int PayloadLength
        {
            get
            {
                // Everything after the header minus trailing padding. Example: a 100-byte buffer
                // with a 36-byte header and 4 padding bytes leaves 60.
                return Buffer == null ? 0 : Buffer.Length - HeaderLength - PaddingLength;
            }
        }

        private DataBuffer _Payload;
        /// <summary>
        /// Gets or sets the RTP payload.
        /// </summary>
        /// <value>The RTP payload.</value>
        public DataBuffer Payload
        {
            get
            {
                // Rebuilt whenever the computed length no longer matches, so the view follows
                // header and padding changes.
                if (_Payload == null || _Payload.Length != PayloadLength)
                {
                    _Payload = Buffer.Subset(PayloadOffset, PayloadLength);
                }
                return _Payload;
            }
            set
            {
                // A payload longer than the whole buffer cannot fit in place, so the header view
                // is captured first, a copy of the payload becomes the new buffer, and the header
                // is put in front of it.
                if (value.Length > Buffer.Length)
                {
                    var header = Header;
                    Buffer = value.Clone();
                    Buffer.Prepend(header);
                }
                else
                {
                    if (Buffer.Length == HeaderLength)
                    {
                        // A buffer that holds only a header gets the payload appended.
                        Buffer.Append(value);
                    }
                    else
                    {
                        // The buffer is resized to fit the payload, so a shorter payload does not
                        // leave the old trailing bytes in place.
                        if (HeaderLength + value.Length != Buffer.Length)
                        {
                            Buffer.Resize(HeaderLength + value.Length);
                        }
                        Buffer.Write(value, HeaderLength);
                    }
                }
                _Payload = value;
            }
        }

        private void ResizeForContributingSources(int newContributingSourceCount)
        {
            var oldContributingSourceCount = ContributingSourceCount;

            var newContributingSourcesLength = newContributingSourceCount * 4;
            var oldContributingSourcesLength = oldContributingSourceCount * 4;

            // Changes the buffer length by the difference in source bytes, passing the source
            // offset as the position to Resize. Example: going from 1 to 3 sources adds 8 bytes.
            Buffer.Resize(Buffer.Length + newContributingSourcesLength - oldContributingSourcesLength, ContributingSourcesOffset);
            // The count is written after resizing so the header field matches the new layout.
            ContributingSourceCount = newContributingSourceCount;
        }

        private void ResizeForHeaderExtension(bool newExtension, int newHeaderExtensionLength, int offset)
        {
            // Old values are captured before any change because the extension bit and length
            // getters read from the buffer.
            var oldExtension = Extension;
            var oldHeaderExtensionLength = HeaderExtensionLength;

            var newHeaderExtensionDataLength = newExtension ? newHeaderExtensionLength : 0;
            var oldHeaderExtensionDataLength = oldExtension ? oldHeaderExtensionLength : 0;

            // Only data lengths are compared; an absent section counts as 0.
            Buffer.Resize(Buffer.Length + newHeaderExtensionDataLength - oldHeaderExtensionDataLength, offset);

            Extension = newExtension;
            if (newExtension)
            {
                HeaderExtensionLength = newHeaderExtensionLength;
            }
        }

        private void ResizeForPayload(int newPayloadLength)
        {
            var oldPayloadLength = PayloadLength;
            Buffer.Resize(PayloadOffset + newPayloadLength - oldPayloadLength);
        }

        /// <summary>
        /// Returns the 24-bit absolute send time from the extension, or -1 when there is no
        /// extension or it holds no such element.
        /// </summary>
        internal int ObtainAbsSendTime24(HeaderExtensionRegistry registry)
        {
            if (HeaderExtension != null)
            {
                // Parses the raw extension bytes, using the registry to map element ids to element
                // types.
                var parsedHeaderExtension = Rtp.HeaderExtension.ParseBytes(HeaderExtension, registry);
                var absSendTime = parsedHeaderExtension.AbsSendTime;
                if (absSendTime != null)
                {
                    return absSendTime.AbsSendTime24;
                }
                return -1;
            }
            return -1;
        }

        internal void SetAbsSendTime(HeaderExtensionRegistry registry, long ntpTimestamp)
        {
            // The element id comes from the registry, so it matches the id registered for the
            // absolute send time type.
            var id = registry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.AbsSendTime);
            Rtp.HeaderExtension parsedHeaderExtension = null;
            if (HeaderExtension != null)
            {
                parsedHeaderExtension = Rtp.HeaderExtension.ParseBytes(HeaderExtension, registry);
                // Replaces any existing element and keeps the parsed extension's form.
                parsedHeaderExtension.AbsSendTime = new HeaderAbsSendTime(parsedHeaderExtension.Form, ntpTimestamp)
                {
                    Id = id
                };
            }
            else
            {
                // With no extension present, a new one-byte-form extension holding only this
                // element is built.
                parsedHeaderExtension = new Rtp.HeaderExtension(HeaderExtensionForm.OneByte, new HeaderExtensionElement[] { new HeaderAbsSendTime(HeaderExtensionForm.OneByte, ntpTimestamp)
                {
                    Id = id
                } });
            }
            // Serializes the result and assigns it through HeaderExtension, which resizes the
            // buffer and sets the extension bit.
            HeaderExtension = parsedHeaderExtension.GetData();
        }

        internal void RemoveAbsSendTime(HeaderExtensionRegistry registry)
        {
            // Does nothing when the packet has no extension.
            if (HeaderExtension != null)
            {
                var parsedHeaderExtension = Rtp.HeaderExtension.ParseBytes(HeaderExtension, registry);
                parsedHeaderExtension.AbsSendTime = null;
                // The extension is dropped only when nothing else is left; otherwise the parsed
                // copy without the element is written back.
                if (parsedHeaderExtension.ExtensionElementCount == 0)
                {
                    HeaderExtension = null;
                }
                else
                {
                    HeaderExtension = parsedHeaderExtension.GetData();
                }
            }
        }
    }
}
