using VALMEBEX.IceLink.Rtp;
using System;
using System.Linq;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an RTP packet header.
    /// </summary>
    public class RtpPacketHeader
    {
        /// <summary>
        /// Creates an instance of the RTP packet header class.
        /// </summary>
        public RtpPacketHeader()
        {
            // -1 marks fields that have not been assigned; the version defaults to 2.
            Version = 2;
            PayloadType = -1;
            SequenceNumber = -1;
            Timestamp = -1;
            SynchronizationSource = -1;
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public int Version
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [padding].
        /// </summary>
        /// <value><c>true</c> if [padding]; otherwise, <c>false</c>.</value>
        public bool Padding
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the padding length.
        /// </summary>
        /// <value>The padding length.</value>
        public int PaddingLength
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="RtpPacketHeader"/> is extension.
        /// </summary>
        /// <value><c>true</c> if extension; otherwise, <c>false</c>.</value>
        public bool Extension
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the contributing source count.
        /// </summary>
        /// <value>The contributing source count.</value>
        public int ContributingSourceCount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="RtpPacketHeader"/> is marker.
        /// </summary>
        /// <value><c>true</c> if marker; otherwise, <c>false</c>.</value>
        public bool Marker
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the payload.
        /// </summary>
        /// <value>The type of the payload.</value>
        public int PayloadType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sequence number.
        /// </summary>
        /// <value>The sequence number.</value>
        public int SequenceNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        public long Timestamp
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the synchronization source.
        /// </summary>
        /// <value>The synchronization source.</value>
        public long SynchronizationSource
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the contributing sources.
        /// </summary>
        /// <value>The contributing sources.</value>
        public long[] ContributingSources
        {
            get;
            set;
        }

        private IRtpHeaderExtension _HeaderExtension;
        /// <summary>
        /// Gets or sets the header extension.
        /// </summary>
        /// <value>The header extension.</value>
        public IRtpHeaderExtension HeaderExtension
        {
            get
            {
                return _HeaderExtension;
            }
            set
            {
                // Extension always follows whether HeaderExtension is null, so the two never
                // disagree.
                if (value == null)
                {
                    Extension = false;
                    _HeaderExtension = value;
                }
                else
                {
                    _HeaderExtension = value;
                    Extension = true;
                }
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

        /// <summary>
        /// Calcuates the length of the header.
        /// </summary>
        /// <returns>The header length.</returns>
        public int CalculateHeaderLength()
        {
            var headerLength = FixedHeaderLength + (ContributingSourceCount * 4);
            if (Extension)
            {
                // Here the Length of HeaderExtension is taken in 32-bit words and multiplied by 4,
                // plus 4 bytes for the id and length preamble.
                headerLength += (HeaderExtension.Length * 4) + 4;
            }
            return headerLength;
        }

        /// <summary>
        /// Clones the current instance.
        /// </summary>
        /// <returns>The cloned copy.</returns>
		public RtpPacketHeader Clone()
		{
			// The header extension and the contributing sources array are shared with the clone,
			// not copied. Extension is set before HeaderExtension, which then sets it again to
			// match.
			return new RtpPacketHeader()
			{
				Version = Version,
				Marker = Marker,
				Padding = Padding,
				Extension = Extension,
				HeaderExtension = HeaderExtension,
                ContributingSourceCount = ContributingSourceCount,
                PayloadType = PayloadType,
				SequenceNumber = SequenceNumber,
				Timestamp = Timestamp,
				SynchronizationSource = SynchronizationSource,
				ContributingSources = ContributingSources
			};
		}

        /// <summary>
        /// Writes an RTP packet header to the given data buffer at a given offset.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        public void WriteTo(DataBuffer buffer, int offset)
        {
            buffer.Write2(Version, offset, 0);
            buffer.Write1(Padding, offset, 2);
            buffer.Write1(Extension, offset, 3);
            buffer.Write4(ContributingSourceCount, offset, 4);

            buffer.Write1(Marker, offset + 1, 0);
            buffer.Write7(PayloadType, offset + 1, 1);

            buffer.Write16(SequenceNumber, offset + 2);

            buffer.Write32(Timestamp, offset + 4);
            buffer.Write32(SynchronizationSource, offset + 8);

            if (ContributingSourceCount > 0)
            {
                // A count that does not match the array length throws, because writing it would
                // produce a corrupt header.
                if (ContributingSources == null || ContributingSourceCount != ContributingSources.Length)
                {
                    throw new Exception("Contributing sources count has a non-zero value but the contributing sources array is null or contains an invalid count.");
                }
                for (var i = 0; i < ContributingSourceCount; i++)
                {
                    buffer.Write32(ContributingSources[i], offset + 12 + (i * 4));
                }
            }

            if (Extension)
            {
                var headerExtensionStart = offset + FixedHeaderLength + (ContributingSourceCount * 4);
                // Buffer.Index is added because these bytes are written into the raw Data array,
                // while the Write helpers use offsets relative to the buffer.
                buffer.Data[buffer.Index + headerExtensionStart] = HeaderExtension.Id[0];
                buffer.Data[buffer.Index + headerExtensionStart + 1] = HeaderExtension.Id[1];
                // This length is written as is, in 32-bit words, matching the multiplication by 4
                // in CalculateHeaderLength.
                buffer.Write16(HeaderExtension.Length, headerExtensionStart + 2);
                HeaderExtension.FillBuffer(buffer, headerExtensionStart + 4);
            }
        }

        /// <summary>
        /// Parses the RTP packet header from the given data buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns>The parsed RTP packet header.</returns>
        public static RtpPacketHeader ReadFrom(DataBuffer buffer)
        {
            if (buffer.Length < FixedHeaderLength)
            {
                return null;
            }

            var header = new RtpPacketHeader();

            header.Version = buffer.Read2(0, 0);
            header.Padding = buffer.Read1(0, 2);
            header.Extension = buffer.Read1(0, 3);

            header.ContributingSourceCount = buffer.Read4(0, 4);

            // This is the length of the fixed header plus the contributing sources; the buffer is
            // checked before those sources are read.
            var authenticationHeaderLength = FixedHeaderLength + (header.ContributingSourceCount * 4);
            if (buffer.Length < authenticationHeaderLength)
            {
                return null;
            }

            header.Marker = buffer.Read1(1, 0);
            header.PayloadType = buffer.Read7(1, 1);

            header.SequenceNumber = buffer.Read16(2);

            header.Timestamp = buffer.Read32(4);
            header.SynchronizationSource = buffer.Read32(8);

            if (header.ContributingSourceCount > 0)
            {
                header.ContributingSources = new long[header.ContributingSourceCount];
                for (var i = 0; i < header.ContributingSourceCount; i++)
                {
                    header.ContributingSources[i] = buffer.Read32(12 + (i * 4));
                }
            }

            if (header.Padding)
            {
                header.PaddingLength = buffer.Read8(buffer.Length - 1);
            }

            if (header.Extension)
            {
                // Both the four-byte preamble and the declared data must fit, or parsing gives up
                // and returns null.
                if (buffer.Length < (authenticationHeaderLength + 4))
                {
                    return null;
                }

                var headerExtensionLength = buffer.Read16(authenticationHeaderLength + 2) * 4;         // << "extension item"s in this context are typically 32-bit words
                if (buffer.Length < (authenticationHeaderLength + 4 + headerExtensionLength))
                {
                    return null;
                }

                // The two id bytes are copied raw and the data is copied into a new array, so the
                // header does not depend on the buffer afterward.
                header.HeaderExtension = new RawHeaderExtension(new byte[] { buffer.Data[buffer.Index + authenticationHeaderLength], buffer.Data[buffer.Index + authenticationHeaderLength + 1] }, buffer.Subset(authenticationHeaderLength + 4, headerExtensionLength).ToArray());
            }

            return header;
        }
    }
}
