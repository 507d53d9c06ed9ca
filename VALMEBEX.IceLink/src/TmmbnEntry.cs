using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A temporary maximum media bitrate notification message entry.
    /// </summary>
    public class TmmbnEntry : ControlFrameEntry
    {
        /// <summary>
        /// The fixed payload length of the entry.
        /// </summary>
        public static int FixedPayloadLength {
            get {
                // SSRC in bytes 0-3, then a 6-bit exponent and a 17-bit mantissa from byte 4. The
                // last 9 bits of the entry are not touched by this class.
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
            get {
                return DataBuffer.Read32(0);
            }
            set {
                DataBuffer.Write32(value, 0);
            }
        }

        /// <summary>
        /// The most significant six bits of the maximum bitrate.
        /// </summary>
        public int MaximumBitrateExponent
        {
            get {
                return DataBuffer.Read6(4, 0);
            }
            set {
                // Out-of-range values are reduced modulo 64.
                DataBuffer.Write6(value % 64, 4, 0);
            }
        }

        /// <summary>
        /// The next seventeen bits of the maximum bitrate.
        /// </summary>
        public int MaximumBitrateMantissa
        {
            get {
                return DataBuffer.Read17(4, 6);
            }
            set {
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
            get {
                // This is a long shift, so any 6-bit exponent fits.
                return (long)MaximumBitrateMantissa << MaximumBitrateExponent;
            }
            set {
                // Uses the smallest exponent whose largest mantissa covers value. For example,
                // 300,000 needs exponent 2 (131071·4 = 524,284) and mantissa 75000, which is
                // exact. Low bits are dropped when value is not a multiple of 2^exponent.
                int pow = 0;
                for (int i = 0; i < 64; ++i)
                {
                    if (value <= (long)131071 << i)
                    {
                        pow = i;
                        break;
                    }
                }
                MaximumBitrateExponent = pow;
                MaximumBitrateMantissa = (int)BitAssistant.RightShiftLong(value, pow);
            }
        }

        /// <summary>
        /// The maximum bitrate, normalized to a value between -1 and 65,535 kilobits per second.
        /// </summary>
        public int NormalizedMaximumBitrate
        {
            get {
                return ToNormalized(MaximumBitrate);
            }
            set {
                MaximumBitrate = FromNormalized(value);
            }
        }

        /// <summary>
        /// Creates an instance of a TMMBN entry.
        /// </summary>
        /// <param name="dataBuffer">The buffer with packet row data.</param>
        public TmmbnEntry(DataBuffer dataBuffer)
        {
            if (dataBuffer == null) {
                throw new Exception ("Data buffer for TMMBN entry cannot be null.");
            }
            if (dataBuffer.Length < FixedPayloadLength)
            {
                throw new Exception(String.Format("Data buffer for TMMBN entry must be at least {0} bytes.",
                FixedPayloadLength.ToString()));
            }
            DataBuffer = dataBuffer;
        }

        /// <summary>
        /// Creates an instance of the TMMBN entry.
        /// </summary>
        /// <param name="maximumBitrate">The maximum bitrate.</param>
        /// <param name="synchronizationSource">The SSRC of the media sender.</param>
        /// <remarks>
        /// The maximum total media bit rate that the media sender is willing to receive.
        /// </remarks>
        public TmmbnEntry(long maximumBitrate, long synchronizationSource) : this(VALMEBEX.IceLink.DataBuffer.Allocate(FixedPayloadLength))
        {
            MaximumBitrate = maximumBitrate;
            SynchronizationSource = synchronizationSource;
        }

        /// <summary>
        /// Creates an instance of TMMBN entry from a normalized maximum bitrate.
        /// </summary>
        /// <param name="normalizedMaximumBitrate">The maximum bitrate, normalized to a value between -1 and 65,535 kilobits per second.</param>
        /// <param name="synchronizationSource">The SSRC of the media sender.</param>
        /// <returns>A TMMBN entry.</returns>
        public static TmmbnEntry Normalized(int normalizedMaximumBitrate, long synchronizationSource)
        {
            return new TmmbnEntry(FromNormalized(normalizedMaximumBitrate), synchronizationSource);
        }

        private static int ToNormalized(long maximumBitrate)
        {
            // 1 bps maps to -1, and other values become rounded kilobits.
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
            // The long cast avoids int overflow on the multiply. For example, 500 gives 500,000
            // bps.
            return (long)normalizedMaximumBitrate * 1000;
        }
    }
}
