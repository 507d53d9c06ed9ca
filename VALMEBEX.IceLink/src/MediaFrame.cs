using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The base class of all media frames.
    /// </summary>
    /// <typeparam name="TBuffer">The buffer type to operate on.</typeparam>
    /// <typeparam name="TBufferCollection">The buffer collection to operate on.</typeparam>
    /// <typeparam name="TFormat">The format to operate on.</typeparam>
    /// <typeparam name="TFrame">The frame to operate on.</typeparam>
    public abstract class MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> : Dynamic
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
    {
        /// <summary>
        /// Creates a collection for holding media buffers.
        /// </summary>
        /// <returns>A collection for holding media buffers.</returns>
        protected abstract TBufferCollection CreateMediaBufferCollection();

        /// <summary>
        /// Creates an instance of the media frame.
        /// </summary>
        /// <returns>An instance of the media frame.</returns>
        public abstract TFrame CreateInstance();

        /// <summary>
        /// Gets or sets the synchronization source.
        /// </summary>
        /// <value>The synchronization source.</value>
        public long SynchronizationSource { get; set; }

        /// <summary>
        /// Gets or sets the mid extension value of the media frame.
        /// </summary>
        /// <value>The mid extension value.</value>
        public string Mid { get; set; }

        /// <summary>
        /// Gets or sets the RTP stream id extension value of the media frame.
        /// </summary>
        /// <value>The RTP stream id extension value.</value>
        public string RtpStreamId { get; set; }

        /// <summary>
        /// Gets or sets the repaired RTP stream id extension value of the media frame.
        /// </summary>
        /// <value>The repaired RTP stream id extension value.</value>
        public string RepairedRtpStreamId { get; set; }

        /// <summary>
        /// Gets or sets the contributing sources.
        /// </summary>
        /// <value>The contributing sources.</value>
        public long[] ContributingSources { get; set; }

        /// <summary>
        /// Gets or sets the system/epoch timestamp, in ticks (100 nanoseconds).
        /// </summary>
        /// <value>The timestamp.</value>
        public long SystemTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the system/epoch timestamp, in ticks (100 nanoseconds).
        /// </summary>
        /// <value>The timestamp.</value>
        [Obsolete("Use SystemTimestamp instead.")]
        public long NtpTimestampTicks { get { return SystemTimestamp; } set { SystemTimestamp = value; } }

        /// <summary>
        /// Gets or sets the timestamp/pts, in ticks (100 nanoseconds).
        /// </summary>
        /// <value>The timestamp/pts, in ticks (100 nanoseconds).</value>
        public long Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the network system/epoch timestamp, in ticks (100 nanoseconds).
        /// </summary>
        /// <value>The network system/epoch timestamp, in ticks (100 nanoseconds).</value>
        public long NetworkSystemTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the transport system/epoch timestamp, in ticks (100 nanoseconds).
        /// </summary>
        /// <value>The transport system/epoch timestamp, in ticks (100 nanoseconds).</value>
        public long TransportSystemTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the RTP timestamp.
        /// </summary>
        /// <value>The RTP timestamp.</value>
        public long RtpTimestamp { get; set; }

        /// <summary>
        /// Gets or sets an unfixed 64-bit sequence number.
        /// </summary>
        /// <value>The sequence number.</value>
        public long SequenceNumber { get; set; }

        /// <summary>
        /// Gets or sets the RTP sequence number.
        /// </summary>
        /// <value>The RTP sequence number.</value>
        public int RtpSequenceNumber { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is synchronized.
        /// </summary>
        /// <value>A value indicating whether this instance is synchronized.</value>
        public bool Synchronized { get; set; }

        /// <summary>
        /// Gets the memory footprint of the media frame, in bytes.
        /// </summary>
        /// <value>The memory footprint.</value>
        public int Footprint
        {
            get
            {
                int footprint = 0;
                // Sums the footprints of all buffers; a frame with no buffers reports 0.
                foreach (TBuffer buffer in Buffers)
                {
                    footprint += buffer.Footprint;
                }
                return footprint;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to discard the frame if it is considered old.
        /// </summary>
        /// <value>A value indicating whether to discard the frame.</value>
        public bool Discard { get; set; }

        /// <summary>
        /// Gets or sets the duration sample.
        /// </summary>
        /// <value>The duration sample.</value>
        internal Diagnostics.DurationSample DurationSample { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaFrame&lt;TBuffer, TBufferCollection, TFormat, TFrame&gt;"/> class.
        /// </summary>
        public MediaFrame()
            :
            base()
        {
            Initialize();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaFrame&lt;TBuffer, TBufferCollection, TFormat, TFrame&gt;"/> class.
        /// </summary>
        /// <param name="buffer">The buffer to add.</param>
        public MediaFrame(TBuffer buffer)
            :
            base()
        {
            Initialize();
            AddBuffer(buffer);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaFrame&lt;TBuffer, TBufferCollection, TFormat, TFrame&gt;"/> class.
        /// </summary>
        /// <param name="buffers">The buffers to add.</param>
        public MediaFrame(TBuffer[] buffers)
            :
            base()
        {
            Initialize();
            AddBuffers(buffers);
        }

        private void Initialize()
        {
            // -1 marks each source and timestamp field as unset; UpdateTimestamp, for example,
            // checks RtpTimestamp against -1.
            SynchronizationSource = -1;
            SystemTimestamp = -1;
            Timestamp = -1;
            NetworkSystemTimestamp = -1;
            TransportSystemTimestamp = -1;
            RtpTimestamp = -1;
            SequenceNumber = -1;
            RtpSequenceNumber = -1;
            // The buffer collection is created here rather than inline because it comes from the
            // abstract factory method.
            _Buffers = CreateMediaBufferCollection();
        }

        #region LiteMediaBuffers operations

        private TBufferCollection _Buffers;

        /// <summary>
        /// Gets or sets the media buffers.
        /// </summary>
        /// <value>The media buffers.</value>
        public TBuffer[] Buffers
        {
            get
            {
                return _Buffers.Values;
            }
            set
            {
                _Buffers.Replace(value);
            }
        }

        /// <summary>
        /// Gets or sets the media buffer.
        /// </summary>
        /// <value>The media buffer.</value>
        public TBuffer Buffer
        {
            get
            {
                return _Buffers.Value;
            }
            set
            {
                _Buffers.Value = value;
            }
        }

        /// <summary>
        /// Gets the last media buffer.
        /// </summary>
        /// <value>The last media buffer.</value>
        public TBuffer LastBuffer
        {
            get
            {
                // Throws IndexOutOfRange when the frame has no buffers.
                return _Buffers.Values[_Buffers.Values.Length - 1];
            }
        }

        /// <summary>
        /// Adds a media buffer.
        /// </summary>
        /// <param name="buffer">The buffer to add.</param>
        public void AddBuffer(TBuffer buffer)
        {
            _Buffers.Add(buffer);
        }

        /// <summary>
        /// Removes a media buffer.
        /// </summary>
        /// <param name="buffer">The buffer to remove.</param>
        public void RemoveBuffer(TBuffer buffer)
        {
            _Buffers.Remove(buffer);
        }

        /// <summary>
        /// Adds one or more media buffers.
        /// </summary>
        /// <param name="buffers">The buffers to add.</param>
        public void AddBuffers(TBuffer[] buffers)
        {
            _Buffers.AddMany(buffers);
        }

        /// <summary>
        /// Removes one or more media buffers.
        /// </summary>
        /// <param name="buffers">The buffers to remove.</param>
        public void RemoveBuffers(TBuffer[] buffers)
        {
            _Buffers.RemoveMany(buffers);
        }

        /// <summary>
        /// Removes all media buffers.
        /// </summary>
        public void RemoveBuffers()
        {
            _Buffers.RemoveAll();
        }
        #endregion

        /// <summary>
        /// Gets the media buffer, or null if not found.
        /// </summary>
        /// <param name="formatName">The name of the format.</param>
        /// <returns>The media buffer, or null if not found.</returns>
        public TBuffer GetBuffer(string formatName)
        {
            // Iterate in reverse to get last added media buffer.
            TBuffer[] buffers = Buffers;
            // Scans newest first, so the most recently added matching buffer wins. Format names
            // are compared case-insensitively and ordinally.
            for (int ii = buffers.Length - 1; ii >= 0; ii--)
            {
                TBuffer buffer = buffers[ii];
                if (buffer.Format.Name.Equals(formatName, StringComparison.OrdinalIgnoreCase))
                {
                    return buffer;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the media buffer compatible with the specified format, or null if not found.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>The media buffer compatible with the specified format, or null if not found.</returns>
        public TBuffer GetBuffer(TFormat format)
        {
            // Iterate in reverse to get last added media buffer.
            TBuffer[] buffers = Buffers;
            for (int ii = buffers.Length - 1; ii >= 0; ii--)
            {
                TBuffer buffer = buffers[ii];
                // The buffer's format is the receiver, so matching follows the buffer format's own
                // compatibility rules.
                if (buffer.Format.IsCompatible(format))
                {
                    return buffer;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the media buffer compatible with the specified format and source id, or null if not found.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="sourceId">The source id.</param>
        /// <returns>The media buffer compatible with the specified format and source id, or null if not found.</returns>
        public TBuffer GetBuffer(TFormat format, string sourceId)
        {
            // Iterate in reverse to get last added media buffer.
            TBuffer[] buffers = Buffers;
            for (int ii = buffers.Length - 1; ii >= 0; ii--)
            {
                TBuffer buffer = buffers[ii];
                if (buffer.SourceId == sourceId && buffer.Format.IsCompatible(format))
                {
                    return buffer;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the media buffer given the caller's desired media buffer type, or null if not found.
        /// </summary>
        /// <param name="isPacketized">Whether the buffer is packetized.</param>
        /// <returns>The media buffer given the caller's desired media buffer type, or null if not found.</returns>
        public TBuffer GetBuffer(bool isPacketized)
        {
            // Iterate in reverse to get last added media buffer.
            TBuffer[] buffers = Buffers;
            for (int ii = buffers.Length - 1; ii >= 0; ii--)
            {
                TBuffer buffer = buffers[ii];
                if (buffer.Format.IsPacketized == isPacketized)
                {
                    return buffer;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the media buffer given the caller's desired media buffer type, or null if not found.
        /// </summary>
        /// <param name="isPacketized">Whether the buffer is packetized.</param>
        /// <param name="isEncrypted">Whether the buffer is encrypted.</param>
        /// <returns>The media buffer given the caller's desired media buffer type, or null if not found.</returns>
        public TBuffer GetBuffer(bool isPacketized, bool isEncrypted)
        {
            // Iterate in reverse to get last added media buffer.
            TBuffer[] buffers = Buffers;
            for (int ii = buffers.Length - 1; ii >= 0; ii--)
            {
                TBuffer buffer = buffers[ii];
                if (buffer.Format.IsPacketized == isPacketized &&
                    buffer.Format.IsEncrypted == isEncrypted)
                {
                    return buffer;
                }
            }
            return null;
        }

        /// <summary>
        /// Determines if a buffer compatible with the specified format exists.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>Whether a buffer compatible with the specified format exists.</returns>
        public bool HasBuffer(TFormat format)
        {
            return GetBuffer(format) != null;
        }

        /// <summary>
        /// Determines if a buffer compatible with the specified format and source id exists.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="sourceId">The source id.</param>
        /// <returns>Whether a buffer compatible with the specified format and source id exists.</returns>
        public bool HasBuffer(TFormat format, string sourceId)
        {
            return GetBuffer(format, sourceId) != null;
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A copy of this instance.</returns>
        public virtual TFrame Clone()
        {
            // Create.
            TFrame frame = CreateInstance();

            // Clone dynamic properties.
            frame.DynamicProperties = DynamicProperties;

            // Clone properties.
            for (int ii = 0; ii < Buffers.Length; ii++)
            {
                frame.AddBuffer(Buffers[ii].Clone());
            }
            frame.SynchronizationSource = SynchronizationSource;
            frame.ContributingSources = Utility.CloneLongArray(ContributingSources);
            frame.SystemTimestamp = SystemTimestamp;
            frame.Timestamp = Timestamp;
            frame.NetworkSystemTimestamp = NetworkSystemTimestamp;
            frame.TransportSystemTimestamp = TransportSystemTimestamp;
            frame.RtpTimestamp = RtpTimestamp;
            frame.SequenceNumber = SequenceNumber;
            frame.RtpSequenceNumber = RtpSequenceNumber;
            frame.Synchronized = Synchronized;
            frame.Mid = Mid;
            frame.RtpStreamId = RtpStreamId;
            frame.RepairedRtpStreamId = RepairedRtpStreamId;
            // DurationSample is shared by reference between the original and the clone.
            frame.DurationSample = DurationSample;
            frame.Discard = Discard;

            // Return.
            return frame;
        }

        /// <summary>
        /// Keeps the memory buffers of this instance alive.
        /// </summary>
        /// <returns>This instance, for chaining.</returns>
        public TFrame Keep()
        {
            // Keep and Free act on every buffer, so calls to them should come in matching pairs.
            foreach (TBuffer buffer in Buffers)
            {
                buffer.Keep();
            }
            return (TFrame)this;
        }

        /// <summary>
        /// Frees the memory buffers of this instance.
        /// </summary>
        /// <returns>This instance, for chaining.</returns>
        public TFrame Free()
        {
            foreach (TBuffer buffer in Buffers)
            {
                buffer.Free();
            }
            return (TFrame)this;
        }

        private static ILog _log = Log.GetLogger(typeof(MediaFrame<,,,>));

        /// <summary>
        /// Updates the timestamp and RTP timestamp.
        /// </summary>
        /// <param name="baseTimestamp">The base timestamp.</param>
        /// <param name="baseRtpTimestamp">The base RTP timestamp.</param>
        /// <param name="inputClockRate">The input (media frame) clock rate.</param>
        /// <param name="outputClockRate">The output (buffer) clock rate.</param>
        public void UpdateTimestamp(long baseTimestamp, long baseRtpTimestamp, int inputClockRate, int outputClockRate)
        {
            long timestampSpan = Timestamp - baseTimestamp;
            // Rescales the span from the base between clock rates. For example, a span of 960
            // converted from 48000 to 90000 becomes 960 * 90000 / 48000 = 1800 past the base.
            // Multiplying before dividing keeps precision, but the product can overflow a long
            // when spans are huge.
            Timestamp = baseTimestamp + timestampSpan * outputClockRate / inputClockRate;

            if (RtpTimestamp != -1 && baseRtpTimestamp != -1)
            {
                long rtpTimestampSpan = RtpTimestamp - baseRtpTimestamp;
                // The result wraps at 2^32 to match the 32-bit RTP timestamp field; the step is
                // skipped when either value is unset (-1).
                RtpTimestamp = (baseRtpTimestamp + rtpTimestampSpan * outputClockRate / inputClockRate) % 4294967296;
            }
        }

        /// <summary>
        /// Calculates the system timestamp given a base system timestamp, timestamp, clock rate and (optionally) a base timestamp.
        /// </summary>
        /// <param name="baseSystemTimestamp">The base system timestamp.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="baseTimestamp">The base timestamp (or 0 if not using one).</param>
        /// <returns>The system timestamp, in ticks (100 nanoseconds).</returns>
        public static long CalculateSystemTimestamp(long baseSystemTimestamp, long timestamp, int clockRate, long baseTimestamp)
        {
            // Clock units are converted to ticks. For example, 90000 units at a 90000 clock rate
            // equal one second, or TicksPerSecond ticks. A clockRate of 0 throws
            // DivideByZeroException.
            return baseSystemTimestamp + (timestamp - baseTimestamp) * Constants.TicksPerSecond / clockRate;
        }

        /// <summary>
        /// Calculates the timestamp given a base timestamp, system timestamp, and clock rate.
        /// </summary>
        /// <param name="baseSystemTimestamp">The base system timestamp.</param>
        /// <param name="systemTimestamp">The system timestamp.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <returns>The timestamp.</returns>
        public static long CalculateTimestamp(long baseSystemTimestamp, long systemTimestamp, int clockRate)
        {
            return CalculateTimestamp(baseSystemTimestamp, systemTimestamp, clockRate, 0);
        }

        /// <summary>
        /// Calculates the timestamp given a base system timestamp, system timestamp, clock rate, and (optionally) a base timestamp.
        /// </summary>
        /// <param name="baseSystemTimestamp">The base system timestamp.</param>
        /// <param name="systemTimestamp">The system timestamp.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="baseTimestamp">The base timestamp (or 0 if not using one).</param>
        /// <returns>The timestamp.</returns>
        public static long CalculateTimestamp(long baseSystemTimestamp, long systemTimestamp, int clockRate, long baseTimestamp)
        {
            // This is the inverse of CalculateSystemTimestamp; integer division truncates partial
            // clock units toward zero.
            return baseTimestamp + (systemTimestamp - baseSystemTimestamp) * clockRate / Constants.TicksPerSecond;
        }
    }
}
