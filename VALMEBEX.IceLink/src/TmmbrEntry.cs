using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A TMMBR feedback message entry.
    /// </summary>
    public class TmmbrEntry : ControlFrameEntry
    {
        /// <summary>
        /// The fixed payload length of the entry.
        /// </summary>
        public static int FixedPayloadLength
        {
            get
            {
                // The 8 bytes hold the SSRC in bytes 0-3. Bytes 4-7 hold a 6-bit exponent, a
                // 17-bit mantissa and a 9-bit measured overhead.
                return 8;
            }
        }

        /// <summary>
        /// Gets or sets the data buffer.
        /// </summary>
        public DataBuffer DataBuffer
        { get; set; }

        /// <summary>
        /// The SSRC of the associated media source.
        /// </summary>
        public override long SynchronizationSource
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
        /// The most significant six bits of the maximum bitrate.
        /// </summary>
        public int MaximumBitrateExponent
        {
            get
            {
                return DataBuffer.Read6(4, 0);
            }
            set
            {
                // Out-of-range values are reduced modulo 64 rather than rejected.
                DataBuffer.Write6(value % 64, 4, 0);
            }
        }

        /// <summary>
        /// The next seventeen bits of the maximum bitrate.
        /// </summary>
        public int MaximumBitrateMantissa
        {
            get
            {
                return DataBuffer.Read17(4, 6);
            }
            set
            {
                // Reduced modulo 131072 to fit 17 bits.
                DataBuffer.Write17(value % 131072, 4, 6);
            }
        }

        /// <summary>
        /// The maximum total media bit rate that the media sender is willing to receive.
        /// </summary>
        /// <remarks>
        /// ((maximumBitrateMantissa << maximumBitrateExponent) : 1) = (0:(1  ± 0:99609375 * 10-3))
        /// </remarks>
        public long MaximumBitrate
        {
            get
            {
                return BitAssistant.LeftShiftLong(MaximumBitrateMantissa, MaximumBitrateExponent);
            }
            set
            {
                // Picks the smallest exponent at which the largest mantissa, 131071, still covers
                // value, then drops the low bits. For example, 1,000,001 needs exponent 3
                // (131071·8 = 1,048,568) and mantissa 125000, which reads back as 1,000,000.
                // Values up to 131071 keep exponent 0 and are exact.
                int pow = 0;
                for (int i = 0; i < 64; ++i)
                {
                    if (value <= BitAssistant.LeftShiftLong(131071, i))
                    {
                        pow = i;
                        break;
                    }
                }
                MaximumBitrateExponent = pow;
                // The shift rounds down, so the stored bitrate only loses low bits.
                MaximumBitrateMantissa = (int)BitAssistant.RightShiftLong(value, pow);
            }
        }

        /// <summary>
        /// The maximum bitrate, normalized to a value between -1 and 65,535 kilobits per second.
        /// </summary>
        public int NormalizedMaximumBitrate
        {
            get
            {
                return ToNormalized(MaximumBitrate);
            }
            set
            {
                MaximumBitrate = FromNormalized(value);
            }
        }

        /// <summary>
        /// The measured overhead.
        /// </summary>
        /// <remarks>
        /// The transport-overhead of the senders stack.This is given as the number of octets
        /// in addition to the IP and UDP layers (e.g., for RTP over UDP / IPv4, the full
        /// UDP packet size minus 20: 8 byte UDP header : 12 byte RTP header) that the
        /// majority of packets from the sender uses.  For RTP translators the parameter is
        /// used to indicate overhead caused by the translator.
        /// </remarks>
        public int MeasuredOverhead
        {
            get
            {
                return DataBuffer.Read9(6, 7);
            }
            set
            {
                // Reduced modulo 512 to fit 9 bits.
                DataBuffer.Write9(value % 512, 6, 7);
            }
        }

        /// <summary>
        /// Creates an instance of a TMMBR entry.
        /// </summary>
        /// <param name="dataBuffer">The buffer with packet row data.</param>
        public TmmbrEntry(DataBuffer dataBuffer)
        {
            if (dataBuffer == null)
            {
                throw new Exception("Data buffer for TMMBR entry cannot be null.");
            }
            if (dataBuffer.Length < FixedPayloadLength)
            {
                throw new Exception(String.Format("Data buffer for TMMBR entry must be at least {0} bytes.",
                FixedPayloadLength.ToString()));
            }
            // The buffer must hold at least FixedPayloadLength bytes. Only the first 8 are read
            // and written.
            DataBuffer = dataBuffer;

        }

        /// <summary>
        /// Creates an instance of the TMMBR entry.
        /// </summary>
        /// <param name="maximumBitrate">The maximum bitrate.</param>
        /// <param name="synchronizationSource">The SSRC of the media sender.</param>
        /// <remarks>
        /// The maximum total media bit rate that the media sender is willing to receive.
        /// </remarks>
        public TmmbrEntry(long maximumBitrate, long synchronizationSource)
            : this(VALMEBEX.IceLink.DataBuffer.Allocate(FixedPayloadLength))
        {
            MaximumBitrate = maximumBitrate;
            SynchronizationSource = synchronizationSource;
        }

        /// <summary>
        /// Creates an instance of TMMBR entry from a normalized maximum bitrate.
        /// </summary>
        /// <param name="normalizedMaximumBitrate">The maximum bitrate, normalized to a value between -1 and 65,535 kilobits per second.</param>
        /// <param name="synchronizationSource">The SSRC of the media sender.</param>
        /// <returns>A TMMBR entry.</returns>
        public static TmmbrEntry Normalized(int normalizedMaximumBitrate, long synchronizationSource)
        {
            return new TmmbrEntry(FromNormalized(normalizedMaximumBitrate), synchronizationSource);
        }

        private static int ToNormalized(long maximumBitrate)
        {
            // Exactly 1 bps maps to -1. Anything else becomes rounded kilobits, so 2,000,000 gives
            // 2000.
            if (maximumBitrate == 1L)
            {
                return -1;
            }
            return (int)MathAssistant.Round(maximumBitrate / 1000d);
        }

        private static long FromNormalized(int normalizedMaximumBitrate)
        {
            if (normalizedMaximumBitrate == -1)
            {
                return 1L;
            }
            // The long cast keeps the multiply from overflowing int for inputs above 2,147,483.
            // For example, 2000 gives 2,000,000 bps, stored as exponent 4 and mantissa 125000.
            return (long)normalizedMaximumBitrate * 1000;
        }
    }
}
