/*
 * Turns outgoing media frames into SRTP-protected RTP packets and sends them, and builds and
 * protects outgoing RTCP. SendFrame first runs PrepareBufferForSend, which fills in each packet's
 * header, then either DoSendFrame encrypts and transmits the packets or, once loss reports switch
 * FEC on, DoSendFrameWithFec wraps them in RED and interleaves generated FEC packets. Every RTP
 * packet leaves through SendEncryptedRtpBuffer, which updates the counters read by sender reports,
 * stats and the bitrate monitor. Inbound feedback enters through the Process and CanReceive
 * methods, driving round-trip time, FEC activation, the loss estimate and NACK retransmission.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Rtp
{
	/// <summary>
	/// The constraints bind frame, buffer, format and collection types to one another, so a sender
	/// only ever handles buffers and formats that belong to its own frame type.
	/// </summary>
	internal class Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> where TBuffer : MediaBuffer<TFormat, TBuffer> where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat> where TFormat : MediaFormat<TFormat> where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection>		{
		/// <summary>
		/// Fed the cumulative RTP bit count after every SendFrame; its bitrate is then copied into
		/// _LossController.
		/// </summary>
		private BitrateMonitor _BitrateMonitor;
		/// <summary>
		/// Loss-based bandwidth estimator, updated with each report block's loss fraction and with
		/// the current send bitrate.
		/// </summary>
		private LossController _LossController;
		/// <summary>
		/// Holds encrypted RTP packets by sequence number for NACK retransmission; created only
		/// when NackEnabled, so every use is guarded by that check.
		/// </summary>
		private readonly SendBuffer _SendBuffer;
		/// <summary>
		/// Cumulative lost-packet count from the most recent report block.
		/// </summary>
		private int _OutboundPacketsLostRtp;
		private string _LogScope;
		/// <summary>
		/// Created on the first FEC send, together with the two parameter sets and both payload
		/// types below.
		/// </summary>
		private VALMEBEX.IceLink.Fec.Producer _FecProducer;
		private FecProtectionParameters _FecDeltaParameters;
		private FecProtectionParameters _FecKeyFrameParameters;
		/// <summary>
		/// Toggled by ProcessReportBlock as reported loss crosses FecConfig.ActivationThreshold;
		/// SendFrame uses it to choose the FEC or plain send path.
		/// </summary>
		private Boolean _FecActivated;
		/// <summary>
		/// Counts report blocks, so FEC decisions wait until more than
		/// FecConfig.MinimumReportsBeforeFec have arrived.
		/// </summary>
		private int _ReportBlocksProcessed;
		private int _RedPayloadType;
		private int _UlpFecPayloadType;
		private RoundTripTimeFilter _RoundTripTimeFilter;
		/// <summary>
		/// Counter that advances with every RTP sequence number but does not wrap at 16 bits; its
		/// values are stored in buffer.SequenceNumbers.
		/// </summary>
		private int _CurrentMediaSequenceNumber;
		/// <summary>
		/// Set on each RTP send and cleared when a sender report is built, so GetSRControlFrame
		/// yields nothing if no media went out in between.
		/// </summary>
		private volatile Boolean _SentPacketsSinceLastSRControlFrame;
		/// <summary>
		/// SRTP context shared by RTP and RTCP encryption; Destroy sets it to null, after which
		/// sends return no-encryption-context or encryption-failed results.
		/// </summary>
		private VALMEBEX.IceLink.Srtp.Context _Context;
		/// <summary>
		/// Sampled around each RTP encryption call while _EncryptRtpLock is held.
		/// </summary>
		private VALMEBEX.IceLink.Diagnostics.DurationTimer _EncryptDurationTimer;
		private VALMEBEX.IceLink.Diagnostics.DurationTimer _ReEncryptDurationTimer;

		public String Id
		{
			get;
			private set;
		}

		public VALMEBEX.IceLink.Transport RtpTransport
		{
			get;
			internal set;
		}

		public VALMEBEX.IceLink.Transport RtcpTransport
		{
			get;
			internal set;
		}

		public StreamType Type
		{
			get;
			private set;
		}

		public NackConfig NackConfig
		{
			get;
			private set;
		}

		public RedFecConfig FecConfig
		{
			get;
			private set;
		}

		public Int64 LocalSynchronizationSource
		{
			get;
			private set;
		}

		public String LocalRtpStreamId
		{
			get;
			private set;
		}

		public String LocalRepairedRtpStreamId
		{
			get;
			private set;
		}

		public IParameters Parameters
		{
			get;
			private set;
		}

		public IFormatParameters<TFormat> FormatParameters
		{
			get;
			private set;
		}

		public IExtensionParameters ExtensionParameters
		{
			get;
			private set;
		}

		public VALMEBEX.IceLink.Srtp.ProtectionParameters LocalProtectionParameters
		{
			get;
			private set;
		}

		public VALMEBEX.IceLink.Srtp.ProtectionParameters RemoteProtectionParameters
		{
			get;
			private set;
		}

		public HexDump HexDump
		{
			get;
			private set;
		}

		/// <summary>
		/// Buffering for retransmission needs a NackConfig that does not disable buffering; the
		/// same test decides whether _SendBuffer exists.
		/// </summary>
		public Boolean NackEnabled
		{
			get
			{
				return (NackConfig != null && !NackConfig.DisableBuffering);
			}
		}

		/// <summary>
		/// FecConfig is read once into a local, so both checks see the same instance.
		/// </summary>
		public Boolean FecEnabled
		{
			get
			{
				RedFecConfig fecConfig = FecConfig;
				return (fecConfig != null && !fecConfig.Disabled);
			}
		}

		public Int64 OctetsSentRtp
		{
			get
			{
				return _OctetsSentRtp.Value;
			}
		}

		public Int64 PacketsSentRtp
		{
			get
			{
				return _PacketsSentRtp.Value;
			}
		}

		public Int64 OctetsSentRtcp
		{
			get
			{
				return _OctetsSentRtcp.Value;
			}
		}

		public Int64 PacketsSentRtcp
		{
			get
			{
				return _PacketsSentRtcp.Value;
			}
		}

		public Int64 NacksReceived
		{
			get
			{
				return _NacksReceived.Value;
			}
		}

		public Int64 PlisReceived
		{
			get
			{
				return _PlisReceived.Value;
			}
		}

		public Int64 FirsReceived
		{
			get
			{
				return _FirsReceived.Value;
			}
		}

		public Int64 LrrsReceived
		{
			get
			{
				return _LrrsReceived.Value;
			}
		}

		public Int32 CurrentPayloadType
		{
			get
			{
				return _CurrentPayloadType;
			}
		}

		/// <summary>
		/// Smoothed value in milliseconds, fed by the samples computed in ProcessReportBlock.
		/// </summary>
		public Int32 RoundTripTime
		{
			get
			{
				return _RoundTripTimeFilter.RoundTripTime;
			}
		}

		public Double LossBasedBandwidthEstimate
		{
			get
			{
				return _LossController.BandwidthEstimate;
			}
		}

		public Double InitialLossBasedBandwidthEstimate
		{
			get
			{
				return _LossController.InitialBandwidthEstimate;
			}
		}

		/// <summary>
		/// Hook applied to each encrypted RTP packet just before transmission; it may substitute
		/// the buffer, and returning null drops the packet without counting it.
		/// </summary>
		public Function1<DataBuffer, DataBuffer> TestSendingRtpBuffer
		{
			get;
			set;
		}

		private AtomicLong _OctetsSentRtp = new AtomicLong();
		private AtomicLong _PacketsSentRtp = new AtomicLong();
		private AtomicLong _OctetsSentRtcp = new AtomicLong();
		private AtomicLong _PacketsSentRtcp = new AtomicLong();
		private AtomicLong _NacksReceived = new AtomicLong();
		private AtomicLong _PlisReceived = new AtomicLong();
		private AtomicLong _FirsReceived = new AtomicLong();
		private AtomicLong _LrrsReceived = new AtomicLong();
		/// <summary>
		/// -1 means no PLI has been accepted yet, so the next one is accepted whatever the
		/// interval.
		/// </summary>
		private Int64 _LastPliReceiveSystemTimestamp = -1;

		/// <summary>
		/// -1 means no FIR or LRR has been accepted yet; CanReceiveCcm then accepts the next one.
		/// </summary>
		private Int32 _LastCcmReceiveSequenceNumber = -1;

		private Int32 _NacksReceivedSinceLastReport = -1;
		/// <summary>
		/// The NACK rate is logged at most once per 10 seconds; above 10 per second it warns, and
		/// above 150 it reports a critical condition.
		/// </summary>
		private Int32 _NackRateReportDelayTicks = 10 * Constants.TicksPerSecond;
		private Int64 _LastNackRateReportSystemTimestamp = -1;
		private Int32 _NackRateWarning = 10;
		private Int32 _NackRateCritical = 150;

		/// <summary>
		/// Round-trip time is logged at most once per 10 seconds, warning above 300 ms and
		/// reporting critical above 750 ms.
		/// </summary>
		private Int32 _RoundTripTimeReportDelayTicks = 10 * Constants.TicksPerSecond;
		private Int64 _LastRoundTripTimeReportSystemTimestamp = -1;
		private Int32 _RoundTripTimeWarning = 300;
		private Int32 _RoundTripTimeCritical = 750;

		/// <summary>
		/// Stays -1 until a non-injected buffer has been prepared; GetCodecStats returns null while
		/// it is -1.
		/// </summary>
		private Int32 _CurrentPayloadType = -1;
		/// <summary>
		/// Random starting sequence number: Next(64512) gives 0 to 64511, so after adding 512 the
		/// first packet is numbered 512 to 65023.
		/// </summary>
		private Int32 _CurrentRtpSequenceNumber = LockedRandomizer.Next(64512) + 512;
		/// <summary>
		/// This field and the next two form a reference point captured from the first frame that
		/// carries a system timestamp; sender reports extrapolate their RTP timestamp from it.
		/// </summary>
		private Int32 _ReferenceSendClockRate = -1;
		private Int64 _ReferenceSendTimestamp = -1;
		private Int64 _ReferenceSendSystemTimestamp = -1;
		/// <summary>
		/// -1 until GetRtpTimestamp first runs and stores the first frame timestamp, so generated
		/// RTP timestamps start at _RtpTimestampOffset.
		/// </summary>
		private Int64 _SendBaseTimestamp = -1;
		/// <summary>
		/// Random offset added to every generated RTP timestamp; PrepareBufferForSend zeroes it
		/// when frames arrive with their own RTP timestamp.
		/// </summary>
		private Int32 _RtpTimestampOffset = LockedRandomizer.Next(65535, Int32.MaxValue);
		private NetworkTimeProtocol _NetworkTimeProtocol = new NetworkTimeProtocol(0L);
		/// <summary>
		/// Separate locks serialize RTP encryption and RTCP encryption on the shared context, each
		/// independently of the other.
		/// </summary>
		private readonly Object _EncryptRtpLock = new Object();
		private readonly Object _EncryptRtcpLock = new Object();
		private volatile Boolean _SystemTimestampWarned;
		private static readonly ILog _log = Log.GetLogger(typeof(Sender<,,,,>));

		/// <summary>
		/// Copies the negotiated configuration and creates the bitrate monitor, loss controller,
		/// round-trip filter, SRTP context and duration timers. Both protection-parameter objects
		/// are dereferenced here, so neither may be null.
		/// </summary>
		public Sender(StreamType type, Int64 localSynchronizationSource, String localRtpStreamId, String localRepairedRtpStreamId, Int32 initialBandwidthEstimate, NackConfig nackConfig, RedFecConfig fecConfig, IParameters parameters, IFormatParameters<TFormat> formatParameters, IExtensionParameters extensionParameters, VALMEBEX.IceLink.Srtp.ProtectionParameters localProtectionParameters, VALMEBEX.IceLink.Srtp.ProtectionParameters remoteProtectionParameters, HexDump hexDump, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport)
		{
			RtpTransport = rtpTransport;
			RtcpTransport = rtcpTransport;
			Type = type;
			LocalSynchronizationSource = localSynchronizationSource;
			LocalRtpStreamId = localRtpStreamId;
			LocalRepairedRtpStreamId = localRepairedRtpStreamId;
			NackConfig = nackConfig;
			FecConfig = fecConfig;
			Parameters = parameters;
			FormatParameters = formatParameters;
			ExtensionParameters = extensionParameters;
			LocalProtectionParameters = localProtectionParameters;
			RemoteProtectionParameters = remoteProtectionParameters;
			HexDump = hexDump;
			_BitrateMonitor = new BitrateMonitor(new SystemClock());
			_LossController = new LossController(new SystemClock(), (Double)initialBandwidthEstimate);
			Id = Utility.GenerateId();
			// SDES stream-id items are included only when an id exists; DoSendFrame can later
			// switch them off.
			IncludeRtpStreamIdSdes = (localRtpStreamId != null);
			IncludeRepairedRtpStreamIdSdes = (localRepairedRtpStreamId != null);

			if (NackEnabled)
			{
				// Capacity comes from NackConfig.SendBufferLength, which bounds how far back a
				// NACK can still be served.
				_SendBuffer = new SendBuffer(NackConfig.SendBufferLength);
			}

			// Scope text is the lower-cased stream type and the SSRC, for example "video-12345",
			// and is used by the log calls and the round-trip filter.
			_LogScope = String.Format("{0}-{1}", new Object[] { Type.ToString().ToLower(), localSynchronizationSource.ToString() });
			_RoundTripTimeFilter = new RoundTripTimeFilter(_LogScope);

			// The context receives both local and remote keys and salts, and its SSRC is set right
			// after so RTP encryption uses this sender's source.
			_Context = new VALMEBEX.IceLink.Srtp.Context(localProtectionParameters.ProtectionProfileString, localProtectionParameters.Key, localProtectionParameters.Salt, remoteProtectionParameters.Key, remoteProtectionParameters.Salt);
			_Context.LocalSynchronizationSource = localSynchronizationSource;

			_EncryptDurationTimer = VALMEBEX.IceLink.Diagnostics.Timers.GetDurationTimer(String.Format("RTP Encrypt ({0} {1})", new Object[] { Type.ToString(), localSynchronizationSource.ToString() }));
			_ReEncryptDurationTimer = VALMEBEX.IceLink.Diagnostics.Timers.GetDurationTimer(String.Format("RTP Re-Encrypt ({0} {1})", new Object[] { Type.ToString(), localSynchronizationSource.ToString() }));
		}

		/// <summary>
		/// Releases the SRTP context and both timers, nulling each so a second call does nothing.
		/// </summary>
		public void Destroy()
		{
			if (_Context != null)
			{
				_Context.Destroy();
				_Context = null;
			}
			if (_EncryptDurationTimer != null)
			{
				_EncryptDurationTimer.Destroy();
				_EncryptDurationTimer = null;
			}
			if (_ReEncryptDurationTimer != null)
			{
				_ReEncryptDurationTimer.Destroy();
				_ReEncryptDurationTimer = null;
			}
		}

		/// <summary>
		/// Snapshot of the atomic counters and the current round-trip time; Codec is null until a
		/// negotiated payload type has been sent.
		/// </summary>
		public MediaSenderStats GetStats()
		{
			MediaSenderStats stats = new MediaSenderStats();
			stats.Id = Id;
			stats.Timestamp = DateTime.UtcNow;
			stats.SynchronizationSource = LocalSynchronizationSource;
			stats.RtpStreamId = LocalRtpStreamId;
			stats.RepairedRtpStreamId = LocalRepairedRtpStreamId;
			stats.Codec = GetCodecStats();
			stats.NackCount = _NacksReceived.Value;
			stats.PliCount = _PlisReceived.Value;
			stats.FirCount = _FirsReceived.Value;
			stats.LrrCount = _LrrsReceived.Value;
			stats.BytesSent = _OctetsSentRtp.Value;
			stats.PacketsSent = _PacketsSentRtp.Value;
			stats.RoundTripTime = RoundTripTime;
			return stats;
		}

		private CodecStats GetCodecStats()
		{
			// Read into a local once so both the -1 test and the format lookup use the same value.
			int payloadType = _CurrentPayloadType;
			if (payloadType == -1)
			{
				return null;
			}
			var format = FormatParameters.GetNegotiatedFormat(payloadType);
			if (format == null)
			{
				return null;
			}

			var codecStats = new CodecStats();
			codecStats.Id = Id;
			codecStats.Timestamp = DateTime.UtcNow;
			codecStats.Name = format.Name;
			codecStats.ClockRate = format.ClockRate;
			codecStats.Parameters = format.Parameters;
			codecStats.PayloadType = payloadType;
			codecStats.CodecType = CodecType.Encode;
			// ChannelCount is filled only for audio streams whose negotiated format really is an
			// AudioFormat.
			if (Type == StreamType.Audio)
			{
				AudioFormat audioFormat = format as AudioFormat;
				if (audioFormat != null)
				{
					codecStats.ChannelCount = audioFormat.ChannelCount;
				}
			}
			return codecStats;
		}

		/// <summary>
		/// The finally block feeds the running RTP bit total into the bitrate monitor even when
		/// preparation fails, so the loss controller's current bitrate is refreshed on every call.
		/// </summary>
		public int SendFrame(TFrame frame, TBuffer buffer)
		{
			try
			{
				int prepareResult = PrepareBufferForSend(buffer, frame);
				// Result codes are read from the audio instantiation of MediaTransport whatever
				// this sender's type arguments are; any code other than success is returned
				// unchanged.
				if (prepareResult != MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameSuccess)
				{
					return prepareResult;
				}

				if (_FecActivated)
				{
					return DoSendFrameWithFec(frame);
				}
				else
				{
					return DoSendFrame(frame);
				}
			}
			finally
			{
				_BitrateMonitor.Update(OctetsSentRtp * 8);
				_LossController.CurrentBitrate = _BitrateMonitor.Bitrate;
			}
		}

		/// <summary>
		/// Wraps each media packet in RED, sends it, then feeds the unwrapped packet to the FEC
		/// producer and sends every FEC packet it releases. Return codes of the individual
		/// DoSendFrame calls are not checked.
		/// </summary>
		private int DoSendFrameWithFec(TFrame frame)
		{
			if (_FecProducer == null)
			{
				_FecProducer = new VALMEBEX.IceLink.Fec.Producer(new VALMEBEX.IceLink.Fec.Context());
				_FecKeyFrameParameters = FecConfig.KeyFrameParameters;
				// A missing parameter set is replaced by defaults where only the mask type is
				// chosen, bursty or random, from FecConfig.Bursty.
				if (_FecKeyFrameParameters == null)
				{
					_FecKeyFrameParameters = new FecProtectionParameters();
					_FecKeyFrameParameters.MaskType = (FecConfig.Bursty) ? FecMaskType.Bursty : FecMaskType.Random;
				}
				_FecDeltaParameters = FecConfig.DeltaParameters;
				if (_FecDeltaParameters == null)
				{
					_FecDeltaParameters = new FecProtectionParameters();
					_FecDeltaParameters.MaskType = (FecConfig.Bursty) ? FecMaskType.Bursty : FecMaskType.Random;
				}
				_RedPayloadType = FormatParameters.GetNegotiatedPayloadType(FormatParameters.RedFormat);
				_UlpFecPayloadType = FormatParameters.GetNegotiatedPayloadType(FormatParameters.UlpFecFormat);
			}

			// Video key frames use the key-frame parameters; video delta frames, frames that are
			// not a VideoFrame, and all non-video streams use the delta parameters.
			if (Type == StreamType.Video)
			{
				VideoFrame videoFrame = frame as VideoFrame;
				if (videoFrame == null)
				{
					_FecProducer.SetFecParameters(_FecDeltaParameters, 0);
				}
				else
				{
					if (videoFrame.LastBuffer.IsKeyFrame)
					{
						_FecProducer.SetFecParameters(_FecKeyFrameParameters, 0);
					}
					else
					{
						_FecProducer.SetFecParameters(_FecDeltaParameters, 0);
					}
				}
			}
			else
			{
				_FecProducer.SetFecParameters(_FecDeltaParameters, 0);
			}

			// Works on frame.LastBuffer, which PrepareBufferForSend has already given headers.
			TBuffer buffer = frame.LastBuffer;

			int[] rtpHeaderLengths;
			// Null when the buffer is not packetized or its header and payload counts differ;
			// either case is reported as an FEC failure.
			byte[][] rtpPackets = ToRtpPackets(buffer, out rtpHeaderLengths);
			if (rtpPackets == null)
			{
				return VALMEBEX.IceLink.Rtp.MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorFecFailure;
			}

			for (int packetNum = 0; packetNum < rtpPackets.Length; packetNum++)
			{
				byte[] rtpPacket = rtpPackets[packetNum];
				int rtpHeaderLength = rtpHeaderLengths[packetNum];
				// Example: a 1012-byte packet with a 12-byte header has a 1000-byte payload.
				int rtpPayloadLength = rtpPacket.Length - rtpHeaderLength;

				VALMEBEX.IceLink.Fec.RedPacket fecPacket = _FecProducer.BuildRedPacket(rtpPacket, rtpPayloadLength, rtpHeaderLength, _RedPayloadType);

				// The RED packet is parsed back into header and payload, so the cloned buffer
				// carries the RED header and the RED format; the frame clone drops its buffers so
				// DoSendFrame encrypts only this one.
				DataBuffer buffer0 = DataBuffer.Wrap(fecPacket.Data, 0, fecPacket.Length);
				RtpPacketHeader rtpHeader0 = RtpPacketHeader.ReadFrom(buffer0);
				TBuffer redBuffer0 = (TBuffer)buffer.Clone();
				redBuffer0.RtpHeader = rtpHeader0;
				redBuffer0.DataBuffer = buffer0.Subset(rtpHeader0.CalculateHeaderLength());
				redBuffer0.Format = FormatParameters.RedFormat;
				TFrame redFrame0 = (TFrame)frame.Clone();
				redFrame0.RemoveBuffers();
				redFrame0.AddBuffer(redBuffer0);

				DoSendFrame(redFrame0);

				// Only after the RED copy is sent is the original packet added to the FEC
				// producer; a false return abandons the rest of the frame.
				if (!_FecProducer.AddRtpPacketAndGenerateFec(rtpPacket, rtpPayloadLength, rtpHeaderLength))
				{
					return VALMEBEX.IceLink.Rtp.MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorFecFailure;
				}

				while (_FecProducer.FecAvailable)
				{
					Int64 mediaSequenceNumber;
					// FEC packets take fresh numbers from the same counter as media, so they sit
					// between media packets in sequence space.
					Int32 nextRtpSequenceNumber = GetNextRtpSequenceNumber(out mediaSequenceNumber);
					fecPacket = _FecProducer.GetFecPacket(_RedPayloadType, _UlpFecPayloadType, nextRtpSequenceNumber, rtpHeaderLength);

					DataBuffer buffer1 = DataBuffer.Wrap(fecPacket.Data, 0, fecPacket.Length);
					RtpPacketHeader rtpHeader1 = RtpPacketHeader.ReadFrom(buffer1);
					TBuffer redBuffer1 = (TBuffer)buffer.Clone();
					redBuffer1.RtpHeader = rtpHeader1;
					redBuffer1.DataBuffer = buffer1.Subset(rtpHeader1.CalculateHeaderLength());
					redBuffer1.Format = FormatParameters.RedFormat;
					TFrame redFrame1 = (TFrame)frame.Clone();
					redFrame1.RemoveBuffers();
					redFrame1.AddBuffer(redBuffer1);

					DoSendFrame(redFrame1);
				}
			}

			return VALMEBEX.IceLink.Rtp.MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameSuccess;
		}

		/// <summary>
		/// Serializes each header and payload into one contiguous array and records the header
		/// length alongside, so callers can split it again; returns null on unpacketized or
		/// mismatched input.
		/// </summary>
		private byte[][] ToRtpPackets(TBuffer buffer, out int[] rtpHeaderLengths)
		{
			if (!buffer.IsPacketized)
			{
				rtpHeaderLengths = null;
				return null;
			}

			RtpPacketHeader[] rtpHeaders = buffer.RtpHeaders;
			DataBuffer[] dataBuffers = buffer.DataBuffers;
			if (rtpHeaders.Length != dataBuffers.Length)
			{
				rtpHeaderLengths = null;
				return null;
			}

			byte[][] rtpPackets = new byte[rtpHeaders.Length][];
			rtpHeaderLengths = new int[rtpHeaders.Length];
			for (int packetNum = 0; packetNum < rtpPackets.Length; packetNum++)
			{
				RtpPacketHeader rtpHeader = rtpHeaders[packetNum];
				DataBuffer dataBuffer = dataBuffers[packetNum];

				int rtpHeaderLength = rtpHeader.CalculateHeaderLength();

				// Example: a 12-byte header and a 1000-byte payload give a 1012-byte array with
				// the payload written from offset 12.
				DataBuffer rtpBuffer = DataBuffer.Allocate(rtpHeaderLength + dataBuffer.Length);
				rtpHeader.WriteTo(rtpBuffer, 0);
				rtpBuffer.Write(dataBuffer, rtpHeaderLength);

				rtpPackets[packetNum] = rtpBuffer.Data;
				rtpHeaderLengths[packetNum] = rtpHeaderLength;
			}

			return rtpPackets;
		}

		/// <summary>
		/// Encrypts the frame's packetized buffer unless the frame already yields one from the
		/// first lookup, then stores each packet for NACK and sends it.
		/// </summary>
		private int DoSendFrame(TFrame frame)
		{
			if (_Context == null)
			{
				_log.Error(_LogScope, "Cannot send frame. No context set. Did you SetParameters and Start?");
				return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorNoEncryptionContext;
			}

			// Once any frame lacks a stream id, the matching SDES flag is cleared and stays
			// cleared, so GetSdesChunk leaves that item out from then on.
			if (IncludeRtpStreamIdSdes && frame.RtpStreamId == null)
			{
				IncludeRtpStreamIdSdes = false;
			}
			if (IncludeRepairedRtpStreamIdSdes && frame.RepairedRtpStreamId == null)
			{
				IncludeRepairedRtpStreamIdSdes = false;
			}

			// The first lookup is treated as the frame's encrypted buffer; when absent, the
			// packetized buffer from the second lookup is encrypted and attached to the frame.
			TBuffer encryptedBuffer = frame.GetBuffer(true, true);
			if (encryptedBuffer == null)
			{
				TBuffer packetizedBuffer = frame.GetBuffer(true);
				if (packetizedBuffer == null)
				{
					_log.Error(_LogScope, "Frame has no packetized buffers to send.");
					return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorNoPacketizedBuffers;
				}
				else
				{
					encryptedBuffer = EncryptBuffer(packetizedBuffer);
					if (encryptedBuffer == null)
					{
						return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorEncryptionFailed;
					}
					else
					{
						frame.AddBuffer(encryptedBuffer);
					}
				}
			}

			// Each packet is written to the NACK buffer before it is sent, and freed only after
			// both uses.
			foreach (DataBuffer encryptedRtpBuffer in encryptedBuffer.DataBuffers)
			{
				if (NackEnabled)
				{
					_SendBuffer.Write(encryptedRtpBuffer);
				}

				SendEncryptedRtpBuffer(encryptedRtpBuffer);
				encryptedRtpBuffer.Free();
			}
			return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameSuccess;
		}

		/// <summary>
		/// Looks up the stored packet by its 16-bit sequence number; false when NACK is off, the
		/// packet is no longer held, or the test hook drops it. The buffer read is freed in finally
		/// even if sending throws.
		/// </summary>
		private bool ResendRtpPacket(Int32 sequenceNumber)
		{
			if (NackEnabled)
			{
				DataBuffer encryptedRtpBuffer = _SendBuffer.Read(sequenceNumber);
				if (encryptedRtpBuffer == null)
				{
					return false;
				}

				try
				{
					return SendEncryptedRtpBuffer(encryptedRtpBuffer);
				}
				finally
				{
					encryptedRtpBuffer.Free();
				}
			}
			
			return false;
		}

		private TBuffer EncryptBuffer(TBuffer buffer)
		{
			// A local copy keeps one context for the whole loop even if Destroy nulls the field
			// meanwhile.
			var context = _Context;
			if (context == null)
			{
				_log.Error(_LogScope, String.Format("Discarding outbound frame. Missing encryption context."));
				return default(TBuffer);
			}

			DataBuffer[] dataBuffers = buffer.DataBuffers;
			RtpPacketHeader[] rtpHeaders = buffer.RtpHeaders;
			DataBuffer[] encryptedBuffers = new DataBuffer[dataBuffers.Length];

			// Encryption is all-or-nothing: a missing header, an exception or a null result
			// discards the whole frame.
			for (int packetNum = 0; packetNum < dataBuffers.Length; packetNum++)
			{
				if (rtpHeaders[packetNum] == null)
				{
					_log.Error(_LogScope, String.Format("Discarding outbound frame. Buffer is missing an RTP header."));
					return default(TBuffer);
				}

				var hexDump = HexDump;
				if (hexDump != null)
				{
					// The hex dump records the plaintext header and payload, before encryption.
					hexDump.WriteRtp(true, ManagedStopwatch.GetTimestamp(), rtpHeaders[packetNum], dataBuffers[packetNum]);
				}

				DataBuffer encryptedBuffer = null;

				// must use when using the same context in multiple threads
				try
				{
					lock (_EncryptRtpLock)
					{
						var durationSample = _EncryptDurationTimer.BeginSample();
						try
						{
							encryptedBuffer = context.EncryptRtp(rtpHeaders[packetNum], dataBuffers[packetNum]);
						}
						finally
						{
							_EncryptDurationTimer.EndSample(durationSample);
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error(_LogScope, String.Format("Discarding outbound frame. Encryption failed."), ex);
					return default(TBuffer);
				}

				if (encryptedBuffer == null)
				{
					_log.Error(_LogScope, String.Format("Discarding outbound frame. Encryption failed."));
					return default(TBuffer);
				}

				encryptedBuffers[packetNum] = encryptedBuffer;
			}

			// The clone keeps the original headers, marks its format encrypted and carries the
			// encrypted packets in place of the plaintext ones.
			TBuffer encryptedRtpBuffer = (TBuffer)buffer.Clone();
			encryptedRtpBuffer.Format.IsEncrypted = true;
			encryptedRtpBuffer.DataBuffers = encryptedBuffers;
			return encryptedRtpBuffer;
		}

		/// <summary>
		/// Fills in each packet's header: extensions, sequence number, RTP timestamp, SSRC,
		/// contributing sources and payload type. Errors return early with the matching result
		/// code.
		/// </summary>
		private int PrepareBufferForSend(TBuffer buffer, TFrame frame)
		{
			// -1 marks packets not yet numbered, so a buffer prepared again keeps the sequence
			// numbers it was given.
			if (buffer.SequenceNumbers == null)
			{
				buffer.SequenceNumbers = new Int64[buffer.DataBuffers.Length];
				for (int i = 0; i < buffer.SequenceNumbers.Length; i++)
				{
					buffer.SequenceNumbers[i] = -1;
				}
			}
			// Unpacketized input is taken to hold complete RTP packets, so each one is split into
			// a parsed header and its payload.
			if (!buffer.IsPacketized)
			{
				buffer.RtpHeaders = new RtpPacketHeader[buffer.DataBuffers.Length];
				for (int i = 0; i < buffer.DataBuffers.Length; i++)
				{
					// encoders don't know about RTP headers and just want
					// the frame buffer. once we receive it, we can extract
					// the RTP header and un-pack the packet.
					var rtpPacket = VALMEBEX.IceLink.Rtp.RtpPacket.Wrap(buffer.DataBuffers[i]);
					buffer.RtpHeaders[i] = RtpPacketHeader.ReadFrom(rtpPacket.Header);
					buffer.DataBuffers[i] = rtpPacket.Payload;
				}
			}
			if (buffer.DataBuffers.Length != buffer.RtpHeaders.Length)
			{
				_log.Error(_LogScope, String.Format("Discarding outbound frame. Buffer is missing RTP headers."));
				return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorMissingRtpHeaders;
			}
			for (int i = 0; i < buffer.DataBuffers.Length; i++)
			{
				if (buffer.RtpHeaders[i] == null)
				{
					buffer.RtpHeaders[i] = new RtpPacketHeader();
				}

				// set the header extensions if requested
				RtpPacketHeader rtpHeader = buffer.RtpHeaders[i];
				// Extensions are always built in one-byte form, and any existing extension on the
				// header is replaced or cleared on each call.
				var usedTwoByte = HeaderExtensionForm.OneByte;
				List<HeaderExtensionElement> extensionElements = new List<HeaderExtensionElement>();
				if (ExtensionParameters.SdesMidDirection == StreamDirection.SendOnly || ExtensionParameters.SdesMidDirection == StreamDirection.SendReceive)
				{
					if (frame.Mid != null)
					{
						extensionElements.Add(new HeaderSdesMid(usedTwoByte, frame.Mid) { Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.SdesMid) });
					}
				}
				if (frame.RtpStreamId != null)
				{
					if (ExtensionParameters.SdesRtpStreamIdDirection == StreamDirection.SendOnly || ExtensionParameters.SdesRtpStreamIdDirection == StreamDirection.SendReceive)
					{
						extensionElements.Add(new HeaderSdesRtpStreamId(usedTwoByte, frame.RtpStreamId) { Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.SdesRtpStreamId) });
					}
				}
				if (frame.RepairedRtpStreamId != null)
				{
					if (ExtensionParameters.SdesRepairedRtpStreamIdDirection == StreamDirection.SendOnly || ExtensionParameters.SdesRepairedRtpStreamIdDirection == StreamDirection.SendReceive)
					{
						extensionElements.Add(new HeaderSdesRepairedRtpStreamId(usedTwoByte, frame.RepairedRtpStreamId) { Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.SdesRepairedRtpStreamId) });
					}
				}
				if (ExtensionParameters.AbsoluteSenderTimeDirection == StreamDirection.SendOnly || ExtensionParameters.AbsoluteSenderTimeDirection == StreamDirection.SendReceive)
				{
					// Absolute send time is the current stopwatch reading converted to NTP format.
					extensionElements.Add(new HeaderAbsSendTime(usedTwoByte, _NetworkTimeProtocol.TicksToNtp(ManagedStopwatch.GetTimestamp())) { Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.AbsSendTime) });
				}
				if (extensionElements.Count > 0)
				{
					rtpHeader.HeaderExtension = new HeaderExtension(usedTwoByte, extensionElements.ToArray());
				}
				else
				{
					rtpHeader.HeaderExtension = null;
				}

				// A fresh packet takes the next RTP sequence number, and the unwrapped media
				// counter is stored in the buffer.
				if (buffer.SequenceNumbers[i] == -1)
				{
					// set it
					Int64 mediaSequenceNumber = 0;
					rtpHeader.SequenceNumber = GetNextRtpSequenceNumber(out mediaSequenceNumber);
					buffer.SequenceNumbers[i] = mediaSequenceNumber;
				}
				else
				{
					// A numbered packet whose header sequence is negative is rebuilt from the
					// stored media number modulo 65536; for example 70000 gives 4464.
					if (rtpHeader.SequenceNumber < 0)
					{
						var logText = new StringBuilder();
						logText.Append(String.Format("Invalid sequence number ({0}).", frame.SequenceNumber.ToString()));
						for (int bufferNum = 0; bufferNum < frame.Buffers.Length; bufferNum++)
						{
							if (bufferNum == 0)
							{
								logText.Append(frame.Buffers[bufferNum].Format.Name);
							}
							else
							{
								logText.Append(String.Format(" -> {0}", frame.Buffers[bufferNum].Format.Name));
							}
						}
						_log.Error(_LogScope, logText.ToString());
						rtpHeader.SequenceNumber = (int)(buffer.SequenceNumbers[i] % 0x10000);
					}
				}

				// When the frame has no RTP timestamp it is derived from frame.Timestamp; a frame
				// with no timestamp at all is discarded.
				if (frame.RtpTimestamp == -1)
				{
					if (frame.Timestamp == -1)
					{
						_log.Error(_LogScope, String.Format("Discarding outbound frame. Timestamp not set."));
						return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorNoTimestamp;
					}
					frame.RtpTimestamp = GetRtpTimestamp(frame.Timestamp);
				}
				else
				{
					// A frame that brings its own RTP timestamp zeroes the offset and base, so
					// later generated timestamps equal the raw timestamp modulo 2^32.
					if (i == 0)
					{
						_RtpTimestampOffset = 0;
						_SendBaseTimestamp = 0;
					}
				}
				rtpHeader.Timestamp = frame.RtpTimestamp;
				frame.SynchronizationSource = LocalSynchronizationSource;
				rtpHeader.SynchronizationSource = LocalSynchronizationSource;
				rtpHeader.ContributingSources = frame.ContributingSources;

				// The payload type comes from the buffer format's negotiated mapping; -1 means it
				// was not negotiated and the frame is rejected.
				int payloadType = FormatParameters.GetNegotiatedPayloadType(buffer.Format);
				if (payloadType == -1)
				{
					_log.Error(_LogScope, String.Format("Discarding outbound frame. Buffer is using a non-negotiated format."));
					return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorUnknownPayloadType;
				}
				rtpHeader.PayloadType = payloadType;

				// Injected formats affect neither the reported current payload type nor the
				// synchronization reference.
				if (!buffer.Format.IsInjected)
				{
					_CurrentPayloadType = payloadType;
				}
			}

			if (!buffer.Format.IsInjected)
			{
				UpdateSynchronization(frame, buffer.Format);
			}

			return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameSuccess;
		}

		/// <summary>
		/// Captures the reference clock rate, media timestamp and system timestamp once, from the
		/// first frame that has a system timestamp. Until then, frames without one produce a single
		/// warning.
		/// </summary>
		private void UpdateSynchronization(TFrame frame, TFormat format)
		{
			if (_ReferenceSendTimestamp == -1 && frame.SystemTimestamp != -1)
			{
				_ReferenceSendClockRate = format.ClockRate;
				_ReferenceSendTimestamp = frame.Timestamp;
				_ReferenceSendSystemTimestamp = frame.SystemTimestamp;
			}
			else
			{
				if (_ReferenceSendTimestamp == -1 && frame.SystemTimestamp == -1)
				{
					if (!_SystemTimestampWarned)
					{
						_SystemTimestampWarned = true;
						_log.Warn(_LogScope, String.Format("Source is sending frames with no system timestamp. Remote peer may not be able to properly synchronize streams."));
					}
				}
			}
		}

		/// <summary>
		/// These counters back PacketsSentRtp, OctetsSentRtp, the stats and the sender-report
		/// counts.
		/// </summary>
		private void UpdateRtpSenderStatistics(int packetLength)
		{
			_PacketsSentRtp.Increment();
			_OctetsSentRtp.Add(packetLength);
		}

		private void UpdateRtcpSenderStatistics(int packetLength)
		{
			_PacketsSentRtcp.Increment();
			_OctetsSentRtcp.Add(packetLength);
		}

		/// <summary>
		/// Returns the current number and advances; 65535 is followed by 0. Example: after 65535 is
		/// returned, the next call returns 0 while the media counter keeps rising past 65536.
		/// </summary>
		private int IncrementRtpSequenceNumber(out Int64 nextMediaSequenceNumber)
		{
			nextMediaSequenceNumber = _CurrentMediaSequenceNumber++;
			int retVal = _CurrentRtpSequenceNumber++;
			if (_CurrentRtpSequenceNumber == 65536)
			{
				_CurrentRtpSequenceNumber = 0;
			}
			return retVal;
		}

		private int GetNextRtpSequenceNumber(out Int64 nextMediaSequenceNumber)
		{
			return IncrementRtpSequenceNumber(out nextMediaSequenceNumber);
		}

		/// <summary>
		/// The first call fixes the base, so with base 90000, offset 100000 and timestamp 93000 the
		/// result is 103000. The modulo keeps the value inside the 32-bit RTP timestamp range.
		/// </summary>
		private long GetRtpTimestamp(long timestamp)
		{
			if (_SendBaseTimestamp == -1)
			{
				_SendBaseTimestamp = timestamp;
			}
			long rtpTimestampDelta = timestamp - _SendBaseTimestamp;
			return (rtpTimestampDelta + _RtpTimestampOffset) % 0x100000000;
		}

		/// <summary>
		/// Wraps each control frame's data as an RTCP packet, encrypts them together into one
		/// buffer under the RTCP lock, counts the encrypted length and sends it on the RTCP
		/// transport.
		/// </summary>
		public int SendControlFrames(MediaControlFrame[] controlFrames)
		{
			var rtcpPackets = new VALMEBEX.IceLink.Rtcp.Packet[controlFrames.Length];
			for (int packetNum = 0; packetNum < controlFrames.Length; packetNum++)
			{
				rtcpPackets[packetNum] = new VALMEBEX.IceLink.Rtcp.Packet(controlFrames[packetNum].DataBuffer);
			}

			var context = _Context;
			if (context == null)
			{
				_log.Error(_LogScope, String.Format("Discarding outbound control frame(s). Missing encryption context."));
				return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorNoEncryptionContext;
			}

			var hexDump = HexDump;
			if (hexDump != null)
			{
				// As with RTP, the hex dump receives the packets before encryption.
				hexDump.WriteRtcp(true, ManagedStopwatch.GetTimestamp(), rtcpPackets);
			}

			DataBuffer encryptedBuffer = null;

			// must use when using the same context in multiple threads
			try
			{
				lock (_EncryptRtcpLock)
				{
					encryptedBuffer = context.EncryptRtcp(rtcpPackets);
				}
			}
			catch (Exception ex)
			{
				_log.Error(_LogScope, String.Format("Discarding outbound control frame(s). Encryption failed."), ex);
				return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorEncryptionFailed;
			}

			if (encryptedBuffer == null)
			{
				_log.Error(_LogScope, String.Format("Discarding outbound control frame(s). Encryption failed."));
				return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameErrorEncryptionFailed;
			}

			UpdateRtcpSenderStatistics(encryptedBuffer.Length);

			RtcpTransport.Send(encryptedBuffer);
			return MediaTransport<VALMEBEX.IceLink.Rtp.AudioFrame, VALMEBEX.IceLink.Rtp.AudioBuffer, VALMEBEX.IceLink.Rtp.AudioBufferCollection, VALMEBEX.IceLink.Rtp.AudioFormat, VALMEBEX.IceLink.Rtp.AudioFormatCollection>.SendFrameSuccess;
		}

		/// <summary>
		/// Every PLI is counted, but at most one is accepted per intervalTicks; for example with a
		/// one-second interval, a second PLI half a second later is refused.
		/// </summary>
		public bool CanReceivePli(int intervalTicks, long transportSystemTimestamp)
		{
			_PlisReceived.Increment();

			if (_LastPliReceiveSystemTimestamp == -1 || (transportSystemTimestamp - _LastPliReceiveSystemTimestamp) >= intervalTicks)
			{
				_LastPliReceiveSystemTimestamp = transportSystemTimestamp;
				return true;
			}
			return false;
		}

		public bool CanReceiveFir(int sequenceNumber)
		{
			_FirsReceived.Increment();

			return CanReceiveCcm(sequenceNumber);
		}

		public bool CanReceiveLrr(int sequenceNumber)
		{
			_LrrsReceived.Increment();

			return CanReceiveCcm(sequenceNumber);
		}

		/// <summary>
		/// A FIR or LRR is accepted only when CcmUtility gives a positive delta from the last
		/// accepted sequence number; delta starts at 1, so the first request passes.
		/// </summary>
		private bool CanReceiveCcm(int sequenceNumber)
		{
			int delta = 1;
			if (_LastCcmReceiveSequenceNumber != -1)
			{
				delta = CcmUtility.GetSequenceNumberDelta(sequenceNumber, _LastCcmReceiveSequenceNumber);
			}
			if (delta > 0)
			{
				_LastCcmReceiveSequenceNumber = sequenceNumber;
				return true;
			}
			return false;		
		}

		/// <summary>
		/// Returns null until the synchronization reference exists or when no RTP went out since
		/// the last report; otherwise clears the flag and fills each field still zero.
		/// </summary>
		public SRControlFrame GetSRControlFrame(ReportBlock[] reportBlocks, long frameSystemTimestamp)
		{
			if (_ReferenceSendSystemTimestamp == -1 || !_SentPacketsSinceLastSRControlFrame)
			{
				return null;
			}

			_SentPacketsSinceLastSRControlFrame = false;
			
			var controlFrame = new SRControlFrame(reportBlocks);
			controlFrame.SynchronizationSource = LocalSynchronizationSource;
			if (controlFrame.RtpTimestamp == 0)
			{
				// Example: clock rate 90000 and half a second of ticks elapsed gives a delta of
				// 45000, added to the reference timestamp and mapped through GetRtpTimestamp so
				// reports use the same base and offset as the media.
				Int64 sendSystemTimestampTicksDelta = frameSystemTimestamp - _ReferenceSendSystemTimestamp;
				Int64 sendTimestampDelta = (sendSystemTimestampTicksDelta * _ReferenceSendClockRate) / Constants.TicksPerSecond;
				controlFrame.RtpTimestamp = GetRtpTimestamp(_ReferenceSendTimestamp + sendTimestampDelta);
			}
			if (controlFrame.NtpTimestamp == 0)
			{
				controlFrame.NtpTimestamp = _NetworkTimeProtocol.TicksToNtp(frameSystemTimestamp);
			}
			if (controlFrame.PacketCount == 0)
			{
				// Packet and octet counts are the running RTP totals, counting packets as they
				// were handed to the transport.
				controlFrame.PacketCount = _PacketsSentRtp.Value;
			}
			if (controlFrame.OctetCount == 0)
			{
				controlFrame.OctetCount = _OctetsSentRtp.Value;
			}
			
			return controlFrame;
		}

		/// <summary>
		/// Initialised from whether a local stream id was given, and cleared by DoSendFrame when a
		/// frame lacks one.
		/// </summary>
		public Boolean IncludeRtpStreamIdSdes
		{
			get;
			set;
		}

		public Boolean IncludeRepairedRtpStreamIdSdes
		{
			get;
			set;
		}

		/// <summary>
		/// The canonical name is always the first item; mid, stream id and repaired stream id
		/// follow in that order, each only when not null.
		/// </summary>
		internal static SdesChunk GetSdesChunk(Int64 ssrc, String canonicalName, String mid, String rtpStreamId, String repairedRtpStreamId)
		{
			List<SdesItem> items = new List<SdesItem>();

			items.Add(new SdesItem((int)SdesItemType.CanonicalName, canonicalName));
			if (mid != null)
			{
				items.Add(new SdesItem((int)SdesItemType.Mid, mid));
			}
			if (rtpStreamId != null)
			{
				items.Add(new SdesItem((int)SdesItemType.RtpStreamId, rtpStreamId));
			}
			if (repairedRtpStreamId != null)
			{
				items.Add(new SdesItem((int)SdesItemType.RepairedRtpStreamId, repairedRtpStreamId));
			}

			return new SdesChunk(ssrc, items.ToArray());
		}

		/// <summary>
		/// Stream ids are passed only while their include flags are still set.
		/// </summary>
		public SdesChunk GetSdesChunk(String mid)
		{
			String rtpStreamId = IncludeRtpStreamIdSdes ? LocalRtpStreamId : null;
			String repairedRtpStreamId = IncludeRepairedRtpStreamIdSdes ? LocalRepairedRtpStreamId : null;

			return GetSdesChunk(LocalSynchronizationSource, Parameters.CanonicalName, mid, rtpStreamId, repairedRtpStreamId);
		}

		/// <summary>
		/// Computes a round-trip sample as arrival minus last sender report minus delay since it,
		/// updates FEC activation with hysteresis, and passes the loss fraction to the loss
		/// controller.
		/// </summary>
		public void ProcessReportBlock(ReportBlock reportBlock, long transportSystemTimestamp)
		{
			_ReportBlocksProcessed++;

			if (reportBlock.LastSenderReportTimestamp > 0)
			{
				Int64 lssrTicks = _NetworkTimeProtocol.CompactNtpToTicks(reportBlock.LastSenderReportTimestamp);
				// The delay is in units of 1/65536 second, so 13107 converts to about 0.2 seconds
				// of ticks.
				Int64 dlsrTicks = reportBlock.DelaySinceLastSenderReport * Constants.TicksPerSecond / 65536;
				// Arrival is pushed through compact NTP so it shares the same 65536-second cycle
				// as the report value; if it falls below, one cycle is added.
				Int64 arrivalTicks = _NetworkTimeProtocol.CompactNtpToTicks(_NetworkTimeProtocol.TicksToCompactNtp(transportSystemTimestamp));
				if (arrivalTicks < lssrTicks)
				{
					arrivalTicks += (65536 * Constants.TicksPerSecond);
				}
				// Example: report sent at 10.000 s, delay 0.200 s, arrival 10.260 s gives 60 ms; a
				// negative result is clamped to 0.
				_RoundTripTimeFilter.Update((int)MathAssistant.Max(0, (arrivalTicks - lssrTicks - dlsrTicks) / Constants.TicksPerMillisecond));

				long systemTimestamp = ManagedStopwatch.GetTimestamp();
				if (_LastRoundTripTimeReportSystemTimestamp == -1)
				{
					_LastRoundTripTimeReportSystemTimestamp = systemTimestamp;
				}
				if ((systemTimestamp - _LastRoundTripTimeReportSystemTimestamp) > _RoundTripTimeReportDelayTicks)
				{
					if (_RoundTripTimeFilter.RoundTripTime > _RoundTripTimeCritical)
					{
						_log.Warn(_LogScope, String.Format("Critical network conditions detected! Round trip time is estimated to be {0}ms, exceeding critical threshold of {1}ms.", _RoundTripTimeFilter.RoundTripTime.ToString(), _RoundTripTimeCritical.ToString()));
					}
					else if (_RoundTripTimeFilter.RoundTripTime > _RoundTripTimeWarning)
					{
						_log.Warn(_LogScope, String.Format("Poor network conditions detected! Round trip time is estimated to be {0}ms, exceeding warning threshold {1}ms.", _RoundTripTimeFilter.RoundTripTime.ToString(), _RoundTripTimeWarning.ToString()));
					}
					else
					{
						_log.Debug(_LogScope, String.Format("Round trip time is estimated to be {0}ms.", _RoundTripTimeFilter.RoundTripTime.ToString()));
					}
					_LastRoundTripTimeReportSystemTimestamp = systemTimestamp;
				}
			}

			if (FecEnabled)
			{
				if (_ReportBlocksProcessed > FecConfig.MinimumReportsBeforeFec)
				{
					// PercentLost is a fraction, so 0.05 becomes 5 before comparison with the
					// threshold.
					Double outboundPercentLost = reportBlock.PercentLost * 100;
					// FEC turns on at or above the threshold and off only below it; with threshold
					// 5, a loss of 5 activates it and 4.9 deactivates it.
					if (_FecActivated)
					{
						if (outboundPercentLost < FecConfig.ActivationThreshold)
						{
							_FecActivated = false;
							if (_log.IsDebugEnabled) _log.Debug(_LogScope, String.Format("FEC deactivated. {0}% loss is < activation threshold of {1}%.", Utility.FormatDoubleAsPercent(reportBlock.PercentLost, 0), FecConfig.ActivationThreshold.ToString()));
						}
					}
					else
					{
						if (outboundPercentLost >= FecConfig.ActivationThreshold)
						{
							_FecActivated = true;
							if (_log.IsDebugEnabled) _log.Debug(_LogScope, String.Format("FEC activated. {0}% loss is >= activation threshold of {1}%.", Utility.FormatDoubleAsPercent(reportBlock.PercentLost, 0), FecConfig.ActivationThreshold.ToString()));
						}
					}
				}
			}

			_OutboundPacketsLostRtp = reportBlock.CumulativeNumberOfPacketsLost;
			_LossController.Update(reportBlock.PercentLost);
		}

		/// <summary>
		/// Each NACK names a packet id plus a bitmask of following packets; bit n means id plus n
		/// was lost, wrapped at 65536, so id 65534 with bit 3 resends 1. Statistics count one per
		/// control frame, not per packet.
		/// </summary>
		public void ProcessGenericNackControlFrame(GenericNackControlFrame controlFrame)
		{
			foreach (GenericNack genericNack in controlFrame.GenericNacks)
			{
				ResendRtpPacket(genericNack.PacketId);
				for (int lostPacketNum = 1; lostPacketNum <= genericNack.LostPacketIdPlusLength; lostPacketNum++)
				{
					if (genericNack.GetLostPacketIdPlus(lostPacketNum))
					{
						ResendRtpPacket(((genericNack.PacketId + lostPacketNum) % 65536));
					}
				}
			}

			UpdateNackReceiverStatistics();
		}

		/// <summary>
		/// Rate is NACK frames since the last report times ticks per second divided by elapsed
		/// ticks, using integer division; for example 30 frames over 12 seconds gives 2 per second
		/// and a debug message.
		/// </summary>
		private void UpdateNackReceiverStatistics()
		{
			_NacksReceived.Increment();
			_NacksReceivedSinceLastReport++;

			Int64 systemTimestamp = ManagedStopwatch.GetTimestamp();
			if (_LastNackRateReportSystemTimestamp == -1)
			{
				_LastNackRateReportSystemTimestamp = systemTimestamp;
			}
			Int64 systemTimestampDelta = systemTimestamp - _LastNackRateReportSystemTimestamp;
			if (systemTimestampDelta > _NackRateReportDelayTicks)
			{
				Int64 millisecondsDelta = systemTimestampDelta / Constants.TicksPerMillisecond;
				Int64 nackTrackSendPacketBitrate = (_NacksReceivedSinceLastReport * Constants.TicksPerSecond / systemTimestampDelta);

				if (nackTrackSendPacketBitrate > _NackRateCritical)
				{
					_log.Warn(_LogScope, String.Format("Critical network condition detected! Received {0} generic NACKs per second in the last {1}ms, exceeding critical threshold of {2}.",
						nackTrackSendPacketBitrate.ToString(), millisecondsDelta.ToString(), _NackRateCritical.ToString()));
				}
				else if (nackTrackSendPacketBitrate > _NackRateWarning)
				{
					_log.Warn(_LogScope, String.Format("Poor network condition detected! Received {0} generic NACKs per second in the last {1}ms, exceeding warning threshold of {2}.",
						nackTrackSendPacketBitrate.ToString(), millisecondsDelta.ToString(), _NackRateWarning.ToString()));
				}
				else
				{
					_log.Debug(_LogScope, String.Format("Received {0} generic NACKs per second in the last {1}ms.",
						nackTrackSendPacketBitrate.ToString(), millisecondsDelta.ToString()));
				}

				_NacksReceivedSinceLastReport = 0;
				_LastNackRateReportSystemTimestamp = systemTimestamp;
			}
		}

		/// <summary>
		/// Clears the monitored bitrate and tells the loss controller the current bitrate is zero.
		/// </summary>
		public void ResetCurrentBitrate()
		{
			_BitrateMonitor.Reset();
			_LossController.CurrentBitrate = 0;
		}

		public void ResetBandwidthEstimate(double initialBandwidthEstimate)
		{
			_LossController.HardReset(initialBandwidthEstimate);
		}

		/// <summary>
		/// The test hook runs first and may replace or drop the packet; the length counted and sent
		/// is that of the buffer after the hook.
		/// </summary>
		private bool SendEncryptedRtpBuffer(DataBuffer encryptedRtpBuffer)
		{
			var testSendingRtpPacket = TestSendingRtpBuffer;
			if (testSendingRtpPacket != null)
			{
				encryptedRtpBuffer = testSendingRtpPacket(encryptedRtpBuffer);
				if (encryptedRtpBuffer == null)
				{
					return false;
				}
			}

			UpdateRtpSenderStatistics(encryptedRtpBuffer.Length);
			// Marks that media went out, which lets the next GetSRControlFrame build a report.
			_SentPacketsSinceLastSRControlFrame = true;

			RtpTransport.Send(encryptedRtpBuffer);
			return true;
		}
	}
}
