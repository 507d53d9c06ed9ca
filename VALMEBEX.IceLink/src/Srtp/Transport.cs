/*
 * Encrypts outgoing RTP frames and RTCP control frames and decrypts incoming ones, leaving frame
 * construction to subclasses through DoCreateFrame. SetProtectionParameters builds the shared
 * Context, and a Listener must be assigned before DoStart, which subscribes to the Listener's RTP
 * and RTCP events. Incoming RTP passes through decryption, ReceiveDecryptedRtp and GenerateFrame
 * into ReceiveFrame; incoming RTCP is decrypted, parsed into MediaControlFrames and passed to
 * ReceiveControlFrames. Outgoing frame packets are encrypted one at a time and sent on the RTP
 * transport, and control frames are encrypted together and sent on the RTCP transport. DoStop
 * destroys the Context, so most methods read _Context once into a local and return early when it
 * is null.
 */
using System;
using System.Collections.Generic;

using VALMEBEX.IceLink.Diagnostics;

namespace VALMEBEX.IceLink.Srtp {
	internal abstract class Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> : MediaTransport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
		where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection> {

		/// <summary>
		/// The logger is keyed on the open generic type, so audio and video instantiations log
		/// under the same name.
		/// </summary>
		private static ILog _log = Log.GetLogger(typeof(Transport<,,,,>));

		#region Constructors
		/// <summary>
		/// Created in DoStart and destroyed in DoStop; it times only the EncryptRtp calls made
		/// inside EncryptBuffer.
		/// </summary>
		private DurationTimer _timer;

		private VALMEBEX.IceLink.Transport _RtpTransport;
		private VALMEBEX.IceLink.Transport _RtcpTransport;

		public VALMEBEX.IceLink.Transport RtpTransport {
			get { return _RtpTransport; }
		}
		public VALMEBEX.IceLink.Transport RtcpTransport {
			get { return _RtcpTransport; }
			// The internal setter lets the RTCP transport be swapped after construction;
			// DoSendControlFrames reads the current value on each call.
			internal set { _RtcpTransport = value; }
		}
		#endregion

		#region Listener

		private Listener _Listener;
		public Listener Listener {
			get { return _Listener; }
			set {
				// A Listener can be replaced freely until the transport is started; after that
				// only the first assignment is allowed.
				if (_Listener != null && _State == MediaTransportState.Started) {
					throw new Exception("Cannot set new Listener when one has already been set and the transport has already been started.");
				}
				_Listener = value;
			}
		}
		#endregion

		#region Key Exchange

		private ProtectionParameters _LocalParameters;
		public ProtectionParameters LocalParameters {
			get { return _LocalParameters; }
		}

		private ProtectionParameters _RemoteParameters;
		public ProtectionParameters RemoteParameters {
			get { return _RemoteParameters; }
		}

		/// <summary>
		/// Null until SetProtectionParameters succeeds, and null again after DoStop; DoStart
		/// refuses to run while it is null.
		/// </summary>
		private Context _Context;
		#endregion

		private List<DataBuffer> _SendQueue = new List<DataBuffer>();
		private List<DataBuffer> _ReceiveQueue = new List<DataBuffer>();

		/// <summary>
		/// Serializes EncryptRtp on the shared context between DoResendPacket and EncryptBuffer;
		/// RTCP encryption uses its own lock, so RTP and RTCP encryption can overlap.
		/// </summary>
		private object _EncryptRtpLock = new object();
		private object EncryptRtcpLock = new object();

        /// <summary>
        /// Counts how many times the 32-bit RTP timestamp has wrapped, as GetMediaFrameTimestamp
        /// estimates it; HighestTimestamp uses -1 to mean no timestamp has been seen yet.
        /// </summary>
        private long TimestampRolloverCounter;
		private long HighestTimestamp = -1;

		/// <summary>
		/// Subclasses turn a decrypted payload into a frame; GenerateFrame fills in the timestamps,
		/// sequence numbers and sources afterwards.
		/// </summary>
		public abstract TFrame DoCreateFrame(RtpPacketHeader header, DataBuffer payload, TFormat format);

		public Transport(object lockObject, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport) : base(lockObject) {
			// Null transports are only logged, not rejected, and are stored as given.
			if (rtpTransport == null) { _log.Error("Null RTP transport argument."); }
			if (rtcpTransport == null) { _log.Error("Null RTCP transport argument."); }

			_RtpTransport = rtpTransport;
			_RtcpTransport = rtcpTransport;
		}

		public bool SetProtectionParameters(ProtectionParameters localParameters, ProtectionParameters remoteParameters) {
			// Both sides must use the same profile; on a mismatch the existing parameters and
			// context stay unchanged and false is returned.
			if (localParameters.ProtectionProfileString != remoteParameters.ProtectionProfileString) {
				_log.Error("SRTP protection profiles do not match.");
				return false;
			}

			_LocalParameters = localParameters;
			_RemoteParameters = remoteParameters;

			// The context receives both the local and remote key and salt, so one object handles
			// both encryption and decryption.
			_Context = new Context(localParameters.ProtectionProfileString, _LocalParameters.Key, _LocalParameters.Salt, _RemoteParameters.Key, _RemoteParameters.Salt);

			return true;
		}

		public override bool DoStart() {
			// The checks run in this order and the first one that fails stops the start with
			// false; no events are attached in that case.
			if (_Context == null) {
				_log.Error("Parameters must be set prior to calling Start().");
				return false;
			}
			if (RtpTransport.IsClosed) {
				_log.Error("Cannot start SRTP transport. Inner RTP transport is closed.");
				return false;
			}
			if (RtcpTransport.IsClosed) {
				_log.Error("Cannot start SRTP transport. Inner RTCP transport is closed.");
				return false;
			}
			if (Parameters == null) {
				_log.Error("Cannot start SRTP transport. Parameters must be set.");
				return false;
			}
			if (Listener == null) {
				_log.Error("Cannot start SRTP transport. A Listener must be set.");
				return false;
			}

			_timer = Timers.GetDurationTimer("SRTP Encrypt");
			// Removing before adding keeps a repeated start from subscribing the handlers twice.
			Listener.OnReceiveRtp -= ProcessReceiveRtp;
			Listener.OnReceiveRtp += ProcessReceiveRtp;
			Listener.OnReceiveRtcp -= ProcessReceiveRtcp;
			Listener.OnReceiveRtcp += ProcessReceiveRtcp;

			return true;
		}
		public override bool DoStop() {
			// Assumes a successful DoStart, since the Listener, _Context and _timer are all
			// dereferenced without checks.
			Listener.OnReceiveRtp -= ProcessReceiveRtp;
			Listener.OnReceiveRtcp -= ProcessReceiveRtcp;

			_Context.Destroy();
			_Context = null;
			_LocalParameters = null;
			_RemoteParameters = null;
			_timer.Destroy();
			_timer = null;

			return true;
		}

		/// <summary>
		/// An optional hook that can replace each incoming RTP buffer before decryption, or drop it
		/// by returning null.
		/// </summary>
		public Function1<DataBuffer, DataBuffer> TestReceivedRtpBuffer {
			get;
			set;
		}

		private void ProcessReceiveRtp(DataBuffer buffer) {
			var context = _Context;
			//detach() prevents all new Rtp/Rtcp packets from being processed,
			//but there may be some packets in our receive queue in that were
			//queued up before detach() was called. we can't guarantee packet
			//order if we didn't save those packets here!
			if (context == null) {
				return;
			}

			var testData = TestReceivedRtpBuffer;
			if (testData != null) {
				buffer = testData(buffer);
				if (buffer == null) {
					return;
				}
			}

			var packet = context.DecryptRtp(buffer);
			// A null result from DecryptRtp means decryption failed; the packet is dropped with a
			// warning.
			if (packet == null) {
				_log.Warn("Could not decrypt SRTP packet.");
				return;
			}
			// A packet whose payload is empty after decryption, for example one with only padding,
			// is dropped at debug level.
			if (packet.Payload == null) {
				_log.Debug(string.Format("Discarding RTP packet of length {0} and padding {1} due to payload length of 0.", packet.CombinedSize.ToString(), packet.Header.PaddingLength.ToString()));
				return;
			}

			ReceiveDecryptedRtp(packet.Header, packet.Payload);
		}

		private void ProcessReceiveRtcp(DataBuffer buffer) {
			var context = _Context;
			if (context == null) {
				return;
			}

			var packets = context.DecryptRtcp(buffer);
			if (packets == null) {
				_log.Warn("Could not decrypt SRTCP packet.");
				return;
			}

			ReceiveDecryptedRtcp(packets);
		}

		public Function1<DataBuffer, DataBuffer> TestSendingRtpBuffer {
			get; 
			set;
		}

		public override void DoReceiveFrame(TFrame frame) {
			//hand the packets back to the upper layer
			RaiseReceiveFrame(frame);
		}

		private void ReceiveDecryptedRtp(RtpPacketHeader header, DataBuffer payload) {
			if (header != null && payload != null) {
				// Payload types with no negotiated format are dropped without logging.
				var format = GetNegotiatedFormat(header.PayloadType);
				if (format != null) {
					// The negotiated format is cloned so that marking this packet as decrypted
					// does not change the shared negotiated format.
					var packetFormat = format.Clone();
					packetFormat.IsEncrypted = false;
					var frame = GenerateFrame(header, payload, packetFormat);
					if (frame != null) {
						ReceiveFrame(frame);
					}
				}
			}
			else {
				_log.Error("Null packet raised to SRTP transport.");
			}
		}
		/// <summary>
		/// Returns the default frame when the context is gone. The frame keeps the raw 32-bit RTP
		/// timestamp and sequence number, and also holds extended values: a 64-bit timestamp from
		/// GetMediaFrameTimestamp and the context's decryption packet index as SequenceNumber,
		/// which is copied onto the buffer as well.
		/// </summary>
		public TFrame GenerateFrame(RtpPacketHeader header, DataBuffer payload, TFormat packetFormat) {
			var context = _Context;
			if (context == null) {
				return default(TFrame);
			}

			var frame = DoCreateFrame(header, payload, packetFormat);
			frame.RtpTimestamp = header.Timestamp;
			frame.Timestamp = GetMediaFrameTimestamp(header.Timestamp);
			frame.RtpSequenceNumber = header.SequenceNumber;
			frame.SequenceNumber = context.GetRtpDecryptionPacketIndex(header.SequenceNumber);
			frame.Buffer.SequenceNumber = frame.SequenceNumber;
			frame.SynchronizationSource = header.SynchronizationSource;
			frame.ContributingSources = header.ContributingSources;
			return frame;

		}
		/// <summary>
		/// Re-encrypts one stored header and payload pair under the same RTP lock as normal sends;
		/// an exception or a null result gives false instead of sending.
		/// </summary>
		public override bool DoResendPacket(VALMEBEX.IceLink.Rtp.PacketPair packet) {
			//note - this function doesn't require keeping track of buffers because it
			//operates on Rtp packets (header/payload pairs)

			var context = _Context;
			if (context == null) {
				Log.Error("Cannot send frame. No context set. Did you SetParameters and Start?");
				return false;
			}

			DataBuffer encryptedBuffer = null;

			try
			{
				lock (_EncryptRtpLock) {
					encryptedBuffer = context.EncryptRtp(packet.Header, packet.Payload);
				}
			}
			catch (System.Exception e)
			{
				Log.Error(string.Format("Encrypt failed. Srtp transport cannot send: {0}", e.Message));
				return false;
			}
			if (encryptedBuffer == null) {
				Log.Error("Encrypt failed. Srtp transport cannot send.");
				return false;
			}

			return SendEncryptedDataBuffer(encryptedBuffer);
		}
		/// <summary>
		/// Returns one of the SendFrame result codes. A buffer returned by the two-flag GetBuffer
		/// call is sent without encrypting; otherwise the one-flag buffer is encrypted and added to
		/// the frame.
		/// </summary>
		public override int DoSendFrame(TFrame frame) {
			if (_Context == null) {
				_log.Error("Cannot send frame. No context set. Did you SetParameters and Start?");
				return SendFrameErrorNoEncryptionContext;
			}

			//get clone of buffer for us to fill with encrypted data buffers
			//first try packetized buffers, as we don't have to encrypt packetized
			var encryptedBuffer = frame.GetBuffer(true, true);
			if (encryptedBuffer == null) {
				//next, get a formatted buffer ready for encryption
				var unencryptedBuffer = frame.GetBuffer(true);
				if (unencryptedBuffer == null) {
					_log.Error("Frame has no packetized buffers to send.");
					return SendFrameErrorNoPacketizedBuffers;
				}

				//encrypt the buffer and add it to the frame to track it's data buffers for cleanup
				encryptedBuffer = EncryptBuffer(unencryptedBuffer);
				if (encryptedBuffer == null) {
					return SendFrameErrorEncryptionFailed;
				}
				frame.AddBuffer(encryptedBuffer);
			}

			//send every encrypted packet in our buffer
			foreach (var dataBuffer in encryptedBuffer.DataBuffers) {
				SendEncryptedDataBuffer(dataBuffer);
			}

			return SendFrameSuccess;
		}

		//can't say buffer, because receiving rtp packets parse a buffer at the time the packet is received
		private bool SendEncryptedDataBuffer(DataBuffer encryptedDataBuffer) {
			// The transport is read once into a local so the null check and the Send call use the
			// same object.
			var rtpTransport = _RtpTransport;
			if (rtpTransport == null) {
				return false;
			}

			// An optional hook that can replace each outgoing encrypted buffer, or drop it by
			// returning null, which makes this method return false.
			var testData = TestSendingRtpBuffer;
			if (testData != null) {
				encryptedDataBuffer = testData(encryptedDataBuffer);
				if (encryptedDataBuffer == null) {
					return false;
				}
			}

			//hand the buffer off to our transport, which copies it into a temporary buffer when queuing, to send
			//we can't guarantee the bytes will be inside the array when the callback comes back
			rtpTransport.Send(encryptedDataBuffer);
			return true;
		}

		/// <summary>
		/// Data buffers and RTP headers are paired by index. A missing header, an exception or a
		/// null result aborts the whole buffer and returns null, so none of the frame's packets are
		/// sent. On success a clone is returned, marked encrypted and holding the new data buffers.
		/// </summary>
		private TBuffer EncryptBuffer(TBuffer buffer) {
			var context = _Context;
			if (context == null) {
				return null;
			}

			var unencryptedBuffers = buffer.DataBuffers;
			var rtpHeaders = buffer.RtpHeaders;
			var encryptedBuffers = new DataBuffer[unencryptedBuffers.Length];
			for (int i = 0; i < unencryptedBuffers.Length; i++) {
				if (rtpHeaders[i] == null) {
					_log.Error("Malformed RTP packet in frame. Transport cannot send.");
					return null;
				}

				DataBuffer funneled = null;
				try
				{
					lock (_EncryptRtpLock) {
						try {
							// The sample is closed in finally, so the timer stays balanced even
							// when EncryptRtp throws.
							_timer.BeginSample();
							funneled = context.EncryptRtp(rtpHeaders[i], unencryptedBuffers[i]);
						}
						finally {
							_timer.EndSample();
						}
					}
				}
				catch (System.Exception e)
				{
					_log.Error(string.Format("Encrypt failed. Srtp transport cannot send: {0}", e.Message));
					return default(TBuffer);
				}
				if (funneled == null) {
					_log.Error("Encrypt failed. Srtp transport cannot send.");
					return null;
				}

				encryptedBuffers[i] = funneled;
			}

			var encryptedBuffer = buffer.Clone();
			encryptedBuffer.Format.IsEncrypted = true;
			encryptedBuffer.DataBuffers = encryptedBuffers;
			return encryptedBuffer;
		}

		public override void DoReceiveControlFrames(MediaControlFrame[] controlFrames) {
			RaiseReceiveControlFrames(controlFrames);
		}
		private void ReceiveDecryptedRtcp(VALMEBEX.IceLink.Rtcp.Packet[] packets) {
			// Each decrypted RTCP packet becomes one control frame, in the same order, and all of
			// them are raised together.
			var frames = new MediaControlFrame[packets.Length];
			for (int i = 0; i < packets.Length; i++) {
				var packet = packets[i];
				frames[i] = MediaControlFrame.Parse(packet as VALMEBEX.IceLink.Rtcp.Packet);
			}

			ReceiveControlFrames(frames);
		}

		/// <summary>
		/// Each control frame's data buffer is wrapped as an RTCP packet, and all of them are
		/// encrypted into one buffer and sent on the RTCP transport. Nothing is sent when there is
		/// no RTCP transport or context, or when encryption throws (logged) or returns null.
		/// </summary>
		public override void DoSendControlFrames(MediaControlFrame[] controlFrames) {
			var rtcpTransport = _RtcpTransport;
			if (rtcpTransport != null) {
				var packets = new VALMEBEX.IceLink.Rtcp.Packet[controlFrames.Length];
				for (int i = 0; i < controlFrames.Length; i++) {
					packets[i] = new VALMEBEX.IceLink.Rtcp.Packet(controlFrames[i].DataBuffer);
				}

				DataBuffer encryptedRtcpBuffer = null;
				try
				{
					encryptedRtcpBuffer = EncryptRtcp(packets);
				}
				catch (System.Exception e)
				{
					_log.Error("Could not encrypt RTCP packet.", e);
				}
				if (encryptedRtcpBuffer != null) {
					// SRTCP is sent on the RTCP transport.
					rtcpTransport.Send(encryptedRtcpBuffer);
				}
			}
		}
		private DataBuffer EncryptRtcp(VALMEBEX.IceLink.Rtcp.Packet[] packets) {
			Context context = _Context;

			if (context != null) {
				lock (EncryptRtcpLock) {
					return context.EncryptRtcp(packets);
				}
			} else {
				return null;
			}
		}

        /// <summary>
        /// Extends a 32-bit RTP timestamp to 64 bits by adding 2^32 times an estimated rollover
        /// count. The first call only records the timestamp and returns it unchanged.
        /// </summary>
        public long GetMediaFrameTimestamp(long timestamp)
        {
			if (HighestTimestamp == -1) {
				HighestTimestamp = timestamp;
				return timestamp;
			}

            /*
            RFC 5506, section 5.2.1:
            To determine the SRTP roll-over counter value, the SRTP receiver uses the
            following algorithm:

            SET HIGHEST_SEQ_NO = -1 or last known sequence number;
         
            SEQ GT HIGHEST_SEQ_NO ROC = ROC_RECV;
            SEQ LE HIGHEST_SEQ_NO AND DIFFERENCE IS GREATER THAN 0x8000
                ROC = ROC_RECV + 1;
            SEQ LE HIGHEST_SEQ_NO AND DIFFERENCE IS LESS THAN OR EQUAL TO 0x8000
                ROC = ROC_RECV;
            SEQ LE HIGHEST_SEQ_NO AND HIGHEST_SEQ_NO >= 0x8000
                EST = ROC_RECV - 1;

            Use SEQ + (65536*ROC) as guessed index (replace new value)            
            */

            var packetIndex = timestamp;
            var counter = 0L;
            // While the highest timestamp is in the lower half, a new value more than 2^31 above
            // it counts as a late packet from before a wrap. For example, highest 100 and
            // timestamp 4294967000 give a difference of 4294966900, so counter-1 is used and the
            // stored state is left as it is.
            if (HighestTimestamp < 2147483648) { //2^31
                if ((timestamp - HighestTimestamp) > 2147483648) {
                    counter = (TimestampRolloverCounter - 1) % 4294967296; //2^32
                }
                else {
                    counter = TimestampRolloverCounter;
					// Otherwise the highest value only moves forward within the current cycle.
					HighestTimestamp = System.Convert.ToInt64(MathAssistant.Max(HighestTimestamp, timestamp));
                }
            }
            else {
                // While the highest timestamp is in the upper half, a new value more than 2^31
                // below it counts as a wrap. For example, highest 4294967000 and timestamp 100
                // give 2147483352 > 100, so the counter rises from 0 to 1, the highest becomes
                // 100, and the result is 4294967296 + 100 = 4294967396.
                if ((HighestTimestamp - 2147483648) > timestamp) { //2^31
                    counter = (TimestampRolloverCounter + 1) % 4294967296; //2^32
                    HighestTimestamp = timestamp;
                    TimestampRolloverCounter = counter;
                }
                else {
                    counter = TimestampRolloverCounter;
                    HighestTimestamp = System.Convert.ToInt64(MathAssistant.Max(HighestTimestamp, timestamp));
                }
            }
            return (4294967296 * counter) + timestamp; //2^32
        }
	}
}
