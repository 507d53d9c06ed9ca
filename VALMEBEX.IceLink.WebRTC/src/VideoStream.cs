using VALMEBEX;
using VALMEBEX.IceLink;
using System;
using System.Collections.Generic;
namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents a video data stream.
    /// </summary>
    public class VideoStream : BaseWebRTCStream
    {
        private static string _JpegEncodingName = "JPEG";
        /// <summary>
        /// Gets the encoding name for JPEG video: JPEG.
        /// </summary>
        public static string JpegEncodingName
        {
            get { return _JpegEncodingName; }
        }
        private static string _RedEncodingName = "red";
        /// <summary>
        /// Gets the encoding name for RED video: red.
        /// </summary>
        public static string RedEncodingName
        {
            get { return _RedEncodingName; }
        }
        private static string _UlpFecEncodingName = "ulpfec";
        /// <summary>
        /// Gets the encoding name for ULPFEC video: ulpfec.
        /// </summary>
        public static string UlpFecEncodingName
        {
            get { return _UlpFecEncodingName; }
        }
        private static string _Vp8EncodingName = "VP8";
        /// <summary>
        /// Gets the encoding name for VP8 video: VP8.
        /// </summary>
        public static string Vp8EncodingName
        {
            get { return _Vp8EncodingName; }
        }
        private static string _H264EncodingName = "H264";
        /// <summary>
        /// Gets the encoding name for H.264 video: H264.
        /// </summary>
        public static string H264EncodingName
        {
            get { return _H264EncodingName; }
        }
        private static int _JpegPayloadType = 26;
        /// <summary>
        /// Gets the payload type for JPEG video: 26.
        /// </summary>
        public static int JpegPayloadType
        {
            get { return _JpegPayloadType; }
        }
        /// <summary>
        /// Keyed by VideoRegistration.Key; holds every registration exactly once, while each
        /// registration is also in exactly one of the two lists below depending on Preferred.
        /// </summary>
        private static Dictionary<string, VideoRegistration> RegistrationsHash;
        /// <summary>
        /// Non-preferred registrations in registration order; offered after all preferred ones.
        /// </summary>
        private static List<VideoRegistration> RegistrationsList;
        /// <summary>
        /// Preferred registrations in registration order; GetRegistrations returns these first so
        /// they lead the offer and win negotiation ties.
        /// </summary>
        private static List<VideoRegistration> PreferredRegistrationsList;
        /// <summary>
        /// Guards the hash and both lists together so a registration is never visible in one and
        /// missing from the other.
        /// </summary>
        private static object RegistrationsLock;
        private LocalMediaStream LocalStream;

        private static VideoCodec CreateRedCodec()
        {
            return new RedCodec();
        }
        private static VideoCodec CreateUlpFecCodec()
        {
            return new UlpFecCodec();
        }
        /// <summary>
        /// RED and ULPFEC are registered before any user codec, so they sit at the front of the
        /// non-preferred list and are offered ahead of later non-preferred codecs.
        /// </summary>
        static VideoStream()
        {
            RegistrationsHash = new Dictionary<string, VideoRegistration>();
            RegistrationsList = new List<VideoRegistration>();
            PreferredRegistrationsList = new List<VideoRegistration>();
            RegistrationsLock = new object();
            // A failure here is logged rather than thrown, because an exception from a static
            // constructor would make the whole type unusable.
            try
            {
                RegisterCodec(RedEncodingName, CreateRedCodec, false);
                RegisterCodec(UlpFecEncodingName, CreateUlpFecCodec, false);
            }
            catch (Exception ex)
            {
                Log.Fatal("Could not register default video stream formats.", ex);
            }
        }

        /// <summary>
        /// Registers a video codec.
        /// </summary>
        /// <param name="encodingName">The registration encoding name.</param>
        /// <param name="createCodec">The function to call to create a new encoder.</param>
        public static void RegisterCodec(string encodingName, EmptyFunction<VideoCodec> createCodec)
        {
            RegisterCodec(encodingName, createCodec, false);
        }

        /// <summary>
        /// Registers a video codec.
        /// </summary>
        /// <param name="encodingName">The registration encoding name.</param>
        /// <param name="createCodec">The function to call to create a new encoder.</param>
        /// <param name="preferred">Whether or not the registration should be preferred.</param>
        public static void RegisterCodec(string encodingName, EmptyFunction<VideoCodec> createCodec, bool preferred)
        {
            // Video clock rate defaults to 90000 (90 kHz), so a timestamp step of 3000 is one
            // frame at 30 fps.
            RegisterCodec(encodingName, 90000, createCodec, preferred);
        }
        /// <summary>
        /// Registers a video codec.
        /// </summary>
        /// <param name="encodingName">The registration encoding name.</param>
        /// <param name="clockRate">The registration clock rate.</param>
        /// <param name="createCodec">The function to call to create a new encoder.</param>
        public static void RegisterCodec(string encodingName, int clockRate, EmptyFunction<VideoCodec> createCodec)
        {
            RegisterCodec(encodingName, clockRate, createCodec, false);
        }

        /// <summary>
        /// Registers a video codec.
        /// </summary>
        /// <param name="encodingName">The registration encoding name.</param>
        /// <param name="clockRate">The registration clock rate.</param>
        /// <param name="createCodec">The function to call to create a new encoder.</param>
        /// <param name="preferred">Whether or not the registration should be preferred.</param>
        public static void RegisterCodec(string encodingName, int clockRate, EmptyFunction<VideoCodec> createCodec, bool preferred)
        {
            // -1 marks a codec with no static payload type, leaving the payload type to be
            // assigned during negotiation.
            RegisterCodec(encodingName, clockRate, -1, createCodec, preferred);
        }

        /// <summary>
        /// Registers a video codec.
        /// </summary>
        /// <param name="encodingName">The registration encoding name.</param>
        /// <param name="clockRate">The registration clock rate.</param>
        /// <param name="staticPayloadType">The registration static payload type (e.g. JPEG is 26).</param>
        /// <param name="createCodec">The function to call to create a new encoder.</param>
        public static void RegisterCodec(string encodingName, int clockRate, int staticPayloadType, EmptyFunction<VideoCodec> createCodec)
        {
            RegisterCodec(encodingName, clockRate, staticPayloadType, createCodec, false);
        }

        /// <summary>
        /// Registers a video codec.
        /// </summary>
        /// <param name="encodingName">The registration encoding name.</param>
        /// <param name="clockRate">The registration clock rate.</param>
        /// <param name="staticPayloadType">The registration static payload type (e.g. JPEG is 26).</param>
        /// <param name="createCodec">The function to call to create a new encoder.</param>
        /// <param name="preferred">Whether or not the registration should be preferred.</param>
        public static void RegisterCodec(string encodingName, int clockRate, int staticPayloadType, EmptyFunction<VideoCodec> createCodec, bool preferred)
        {
            if (encodingName == null)
                throw new Exception("Encoding name cannot be null.");
            if (clockRate < 0)
                throw new Exception("Clock rate cannot be negative.");
            // RTP payload types are 7 bits, so 127 is the largest; negative values other than -1
            // are not rejected here.
            if (staticPayloadType > 127)
                throw new Exception("Static payload types cannot be greater than 127.");
            // 72-76 would make the second RTP header byte collide with RTCP packet types when both
            // share one port.
            if (staticPayloadType >= 72 && staticPayloadType <= 76)
                throw new Exception("Payload types 72-76 are reserved for RTCP conflict avoidance.");
            var registration = new VideoRegistration
            {
                EncodingName = encodingName,
                ClockRate = clockRate,
                StaticPayloadType = staticPayloadType,
                CreateCodecCallback = createCodec,
                Preferred = preferred
            };

            lock (RegistrationsLock)
            {
                VideoRegistration existing = null;
                // Same Key replaces the old entry: it is removed from whichever list held it and
                // the new one is appended, so re-registering also moves the codec to the end of
                // its list.
                if (RegistrationsHash.TryGetValue(registration.Key, out existing))
                {
                    Log.WarnFormat("Overwriting existing video codec registration ({0}).", registration.Key);
                    RegistrationsList.Remove(existing);
                    PreferredRegistrationsList.Remove(existing);
                }
                RegistrationsHash[registration.Key] = registration;
                if (registration.Preferred)
                {
                    PreferredRegistrationsList.Add(registration);
                }
                else
                {
                    RegistrationsList.Add(registration);
                }
            }
        }

        /// <summary>
        /// Returns a snapshot copy so callers can iterate without holding the lock while codecs are
        /// registered concurrently.
        /// </summary>
        internal static VideoRegistration[] GetRegistrations()
        {
            var list = new List<VideoRegistration>();
            lock (RegistrationsLock)
            {
                foreach (var registration in PreferredRegistrationsList)
                {
                    list.Add(registration);
                }
                foreach (var registration in RegistrationsList)
                {
                    list.Add(registration);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Encoding names match case-insensitively, e.g. "vp8" finds a "VP8" registration;
        /// preferred matches still come first. encodingName must not be null.
        /// </summary>
        internal static VideoRegistration[] GetRegistrations(string encodingName)
        {
            var list = new List<VideoRegistration>();
            lock (RegistrationsLock)
            {
                foreach (var registration in PreferredRegistrationsList)
                {
                    if (registration.EncodingName.ToLower() == encodingName.ToLower())
                    {
                        list.Add(registration);
                    }
                }
                foreach (var registration in RegistrationsList)
                {
                    if (registration.EncodingName.ToLower() == encodingName.ToLower())
                    {
                        list.Add(registration);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Builds the default offer, one format per registration in preference order.
        /// </summary>
        private static StreamFormat[] GetStreamFormats()
        {
            var formats = new List<StreamFormat>();
            foreach (var registration in GetRegistrations())
            {
                formats.Add(new StreamFormat(registration.StaticPayloadType, registration.EncodingName, registration.ClockRate, registration.EncodingParameters));
            }
            return formats.ToArray();
        }

        /// <summary>
        /// Initializes a new instance of the VideoStream class.
        /// </summary>
        /// <param name="localStream">The local stream.</param>
        public VideoStream(LocalMediaStream localStream) :
            this(localStream, true)
            { }
        /// <summary>
        /// Initializes a new instance of the VideoStream class.
        /// </summary>
        /// <param name="localStream">The local stream.</param>
        /// <param name="offerDtls">Whether or not the stream should offer DTLS. If Conference.DisableDefaultDTLS is set this argument is ignored.</param>
        public VideoStream(LocalMediaStream localStream, bool offerDtls) :
            this(localStream, offerDtls, GetStreamFormats())
            { }
        /// <summary>
        /// Initializes a new instance of the VideoStream class.
        /// </summary>
        /// <param name="localStream">The local stream.</param>
        /// <param name="offerDtls">Whether or not the stream should offer DTLS. If Conference.DisableDefaultDTLS is set this argument is ignored.</param>
        /// <param name="formats">The stream formats to offer or accept.</param>
        public VideoStream(LocalMediaStream localStream, bool offerDtls, StreamFormat[] formats) :
            base(StreamType.Video, StreamProtocol.RtpSavp, formats, offerDtls)
        {
            if (localStream == null)
                throw new Exception("localStream cannot be null.");
            this.LocalStream = localStream;
            // Caps queued outgoing packets at 30 for this stream.
            this.MaxQueuedPackets = 30;
            OnLinkInit += OnStreamLinkInit;
            OnLinkUp += OnStreamLinkUp;
            OnLinkDown += OnStreamLinkDown;
            // Mobile devices default to bursty FEC; callers can still change BurstyFEC afterwards.
            if (DefaultProviders.IsMobile())
            {
                BurstyFEC = true;
            }
        }

        private int _OutgoingDropPacketProbability = 0;
        /// <summary>
        /// Gets or sets the percentage probability that any outgoing packet will be dropped: 0-100 (default 0). Useful for testing performance in the presence of dropped packets.
        /// </summary>
        public int DropPacketProbability
        {
            get { return OutgoingDropPacketProbability; }
            set { OutgoingDropPacketProbability = value; }
        }
        /// <summary>
        /// Gets or sets the percentage probability that any outgoing packet will be dropped: 0-100 (default 0). Useful for testing performance in the presence of dropped packets.
        /// </summary>
        public int OutgoingDropPacketProbability
        {
            get { return _OutgoingDropPacketProbability; }
            // Clamped to 0-100, e.g. 150 becomes 100 and -5 becomes 0.
            set { _OutgoingDropPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0); }
        }

        private int _IncomingDropPacketProbability = 0;
        /// <summary>
        /// Gets or sets the percentage probability that any incoming packet will be dropped: 0-100 (default 0). Useful for testing performance in the presence of dropped packets.
        /// </summary>
        public int IncomingDropPacketProbability
        {
            get { return _IncomingDropPacketProbability; }
            set { _IncomingDropPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0); }
        }

        private int _OutgoingDelayPacketProbability = 0;
        /// <summary>
        /// Gets or sets the percentage probability that any outgoing packet will be delayed: 0-100 (default 0). Useful for testing performance in the presence of delayed packets.
        /// </summary>
        public int DelayPacketProbability
        {
            get { return OutgoingDelayPacketProbability; }
            set { OutgoingDelayPacketProbability = value; }
        }
        /// <summary>
        /// Gets or sets the percentage probability that any outgoing packet will be delayed: 0-100 (default 0). Useful for testing performance in the presence of delayed packets.
        /// </summary>
        public int OutgoingDelayPacketProbability
        {
            get { return _OutgoingDelayPacketProbability; }
            set { _OutgoingDelayPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0); }
        }

        private int _IncomingDelayPacketProbability = 0;
        /// <summary>
        /// Gets or sets the percentage probability that any incoming packet will be delayed: 0-100 (default 0). Useful for testing performance in the presence of delayed packets.
        /// </summary>
        public int IncomingDelayPacketProbability
        {
            get { return _IncomingDelayPacketProbability; }
            set { _IncomingDelayPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0); }
        }

        private int _OutgoingDelayPacketMaximum = 0;
        /// <summary>
        /// Gets or sets the maximum length in milliseconds of any outgoing packet delay: non-negative integer (default 0). This is the maximum amount of time any outgoing packet will be delayed, if it is deemed to be delayed (see DelayPacketProbability). Useful for testing performance in the presence of delayed packets.
        /// </summary>
        public int DelayPacketMaximum
        {
            get { return OutgoingDelayPacketMaximum; }
            set { OutgoingDelayPacketMaximum = value; }
        }
        /// <summary>
        /// Gets or sets the maximum length in milliseconds of any outgoing packet delay: non-negative integer (default 0). This is the maximum amount of time any outgoing packet will be delayed, if it is deemed to be delayed (see DelayPacketProbability). Useful for testing performance in the presence of delayed packets.
        /// </summary>
        public int OutgoingDelayPacketMaximum
        {
            get { return _OutgoingDelayPacketMaximum; }
            // Only negative values are clamped, to 0; there is no upper bound.
            set { _OutgoingDelayPacketMaximum = MathAssistant.Max(value, 0); }
        }

        private int _IncomingDelayPacketMaximum = 0;
        /// <summary>
        /// Gets or sets the maximum length in milliseconds of any incoming packet delay: non-negative integer (default 0). This is the maximum amount of time any incoming packet will be delayed, if it is deemed to be delayed (see DelayPacketProbability). Useful for testing performance in the presence of delayed packets.
        /// </summary>
        public int IncomingDelayPacketMaximum
        {
            get { return _IncomingDelayPacketMaximum; }
            set { _IncomingDelayPacketMaximum = MathAssistant.Max(value, 0); }
        }

        /// <summary>
        /// Gets or sets whether or not PLI is disabled (default false).
        /// </summary>
        public bool DisablePLI { get; set; }

        /// <summary>
        /// Gets or sets whether or not the video codec should be bypassed (default false).
        /// </summary>
        public bool BypassCodec
        {
            get
            {
                // Reads true when either side is bypassed, so setting false then reading gives
                // false but a mixed state reads true.
                return BypassEncode || BypassDecode;
            }
            set
            {
                BypassEncode = value;
                BypassDecode = value;
            }
        }
        /// <summary>
        /// Gets or sets whether or not the video encoder should be bypassed (default false).
        /// </summary>
        public bool BypassEncode { get; set; }
        /// <summary>
        /// Gets or sets whether or not the video decoder should be bypassed (default false).
        /// </summary>
        public bool BypassDecode { get; set; }
        /// <summary>
        /// Gets or sets whether or not to disable the jitter buffer (default false).
        /// </summary>
        public bool DisableJitterBuffer { get; set; }
        /// <summary>
        /// Gets or sets whether or not to disable the NACK buffer (default false).
        /// </summary>
        public bool DisableNackBuffer { get; set; }

        private bool _DelayDecodeOnPendingKeyFrame = true;
        /// <summary>
        /// Gets or sets whether or not the decoder should wait until a pending keyframe arrives after some packet loss (default true). If set to false, the decoder may still return a delta frame in this situation.
        /// </summary>
        public bool DelayDecodeOnPendingKeyFrame
        {
            get { return _DelayDecodeOnPendingKeyFrame; }
            set { _DelayDecodeOnPendingKeyFrame = value; }
        }

        private int _JitterBufferLength = 100;
        /// <summary>
        /// Gets or sets the jitter buffer length in milliseconds: non-negative integer (default 100).
        /// </summary>
        public int JitterBufferLength
        {
            get { return _JitterBufferLength; }
            set { _JitterBufferLength = MathAssistant.Max(value, 0); }
        }
        /// <summary>
        /// Gets or sets the jitter buffer maximum length in milliseconds: non-negative integer (default 300).
        /// </summary>
        private int _JitterBufferMaxLength = 300;
        public int JitterBufferMaxLength
        {
            get { return _JitterBufferMaxLength; }
            set { _JitterBufferMaxLength = MathAssistant.Max(value, 0); }
        }

        private int _NackBufferLength = 128;
        /// <summary>
        /// Gets or sets the NACK buffer length in packets: non-negative integer (default 128).
        /// </summary>
        public int NackBufferLength
        {
            get { return _NackBufferLength; }
            set { _NackBufferLength = MathAssistant.Max(value, 0); }
        }

        private int _PercentLossToTriggerFEC = 5;
        /// <summary>
        /// Gets or sets the percentage packet loss to trigger FEC packets: 0-100 (default 5).
        /// </summary>
        public int PercentLossToTriggerFEC
        {
            get { return _PercentLossToTriggerFEC; }
            set { _PercentLossToTriggerFEC = MathAssistant.Max(MathAssistant.Min(value, 100), 0); }
        }
        /// <summary>
        /// Gets or sets whether or not FEC is disabled (default false).
        /// </summary>
        public bool DisableFEC { get; set; }
        /// <summary>
        /// Gets or sets whether or not to use bursty FEC, as opposed to random FEC.
        /// </summary>
        public bool BurstyFEC { get; set; }

        private void OnStreamLinkInit(StreamLinkInitArgs e)
        {
            try
            {
                // Unsubscribe first so re-initialising the same link never attaches the handler
                // twice and edits the SDP twice.
                e.Link.OnOfferAnswer -= OnLinkOfferAnswer;
                e.Link.OnOfferAnswer += OnLinkOfferAnswer;

                // The factory is copied to a local so a concurrent stop that nulls it cannot hit
                // between the check and the call.
                var createVideoRenderProvider = LocalStream.CreateVideoRenderProvider;
                if (createVideoRenderProvider == null)
                {
                    Log.Error("Video stream initialized for a new peer link, but local media stream has been stopped!");
                    return;
                }
                var remoteVideoRenderProvider = createVideoRenderProvider(
                    new CreateVideoRenderProviderArgs
                    {
                        PeerId = e.PeerId,
                        PeerState = e.PeerState
                    }
                );
                if (remoteVideoRenderProvider == null)
                {
                    Log.Warn("Video stream initialized for a new peer link, but no video render provider could be found. Incoming video will be discarded. GetMediaArgs.CreateVideoRenderProvider must be set to render video media (no default exists for this platform).");
                    return;
                }
                // A missing render provider only stops incoming video display; the link itself
                // still proceeds.
                e.Link.SetLocalVideoRenderProvider(remoteVideoRenderProvider, e.StreamIndex);
            }
            catch (Exception ex)
            {
                Log.Error("Could not process video stream link init event.", ex);
            }
        }

        /// <summary>
        /// Rewrites every offer and answer: for each VP8 or H264 rtpmap, adds NACK and PLI feedback
        /// lines so the peer can request retransmissions and keyframes.
        /// </summary>
        private void OnLinkOfferAnswer(LinkOfferAnswerArgs e)
        {
            var sdp = SDPMessage.Parse(e.OfferAnswer.SdpMessage);
            foreach (var media in sdp.MediaDescriptions)
            {
                foreach (var attr in media.MediaAttributes)
                {
                    if (attr is SDPRtpMapAttribute)
                    {
                        var rtpMap = (SDPRtpMapAttribute)attr;
                        if (rtpMap.EncodingName.ToLower() == Vp8EncodingName.ToLower())
                        {
                            media.AddMediaAttribute(new SDPRtcpFeedbackAttribute(rtpMap.PayloadType, "nack"));
                            media.AddMediaAttribute(new SDPRtcpFeedbackAttribute(rtpMap.PayloadType, "nack", "pli"));
                        }
                        if (rtpMap.EncodingName.ToLower() == H264EncodingName.ToLower())
                        {
                            media.AddMediaAttribute(new SDPRtcpFeedbackAttribute(rtpMap.PayloadType, "nack"));
                            media.AddMediaAttribute(new SDPRtcpFeedbackAttribute(rtpMap.PayloadType, "nack", "pli"));
                            // H264 additionally gets fmtp parameters fixing the profile and
                            // packetization mode 1 so both sides agree on the bitstream layout.
                            media.AddMediaAttribute(new SDPFormatParametersAttribute(rtpMap.PayloadType.ToString(), "profile-level-id=42e01f;level-asymmetry-allowed=1;in-band-parameter-sets=1;packetization-mode=1"));
                        }
                    }
                }
            }
            // The change takes effect only by writing the re-serialized SDP back to the args.
            e.OfferAnswer.SdpMessage = sdp.ToString();
        }

        private void OnStreamLinkUp(StreamLinkUpArgs e)
        {
            try
            {
                if (e.NegotiatedStream == null)
                {
                    Log.Error("Could not find negotiated video stream. Perhaps the peer did not include a video stream in their offer/answer.");
                    return;
                }

                var formats = new List<StreamFormat>();
                var registrations = new List<VideoRegistration>();
                // Keeps only negotiated formats with a matching registration (name, clock rate and
                // encoding parameters); formats and registrations stay index-aligned, and
                // negotiated order is preserved.
                foreach (var format in e.NegotiatedStream.Formats)
                {
                    foreach (var registration in GetRegistrations(format.EncodingName))
                    {
                        if (registration.ClockRate == format.ClockRate && registration.EncodingParameters == format.EncodingParameters)
                        {
                            formats.Add(format);
                            registrations.Add(registration);
                        }
                    }
                }

                // With no matching codec nothing is wired up for this peer: neither send nor
                // receive.
                if (registrations.Count > 0)
                {
                    // The first match drives sending and supplies the clock rate for both render
                    // providers.
                    var format = formats[0];
                    var registration = registrations[0];
                    var remoteStream = e.Link.GetInsertRemoteStream();
                    RemoteVideoRenderProvider remoteVideoRenderProvider = null;
                    // Without a local video track nothing is sent, and the capture provider below
                    // receives a null render provider.
                    if (LocalStream.VideoTracks.Length > 0)
                    {
                        remoteVideoRenderProvider = new RemoteVideoRenderProvider(e.Conference, e.Link, this, format, formats.ToArray(), registration, DisableFEC, BurstyFEC);
                        remoteVideoRenderProvider.DropPacketProbability = OutgoingDropPacketProbability;
                        remoteVideoRenderProvider.DelayPacketProbability = OutgoingDelayPacketProbability;
                        remoteVideoRenderProvider.DelayPacketMaximum = OutgoingDelayPacketMaximum;
                        remoteVideoRenderProvider.BypassEncode = BypassEncode;
                        remoteVideoRenderProvider.PercentLossToTriggerFEC = PercentLossToTriggerFEC;
                        // Registered on the link before initialization so link-down can find and
                        // remove it even if initialization throws.
                        e.Link.SetRemoteVideoRenderProvider(remoteVideoRenderProvider, e.StreamIndex);

                        try
                        {
                            remoteVideoRenderProvider.InitializeInternal(new VideoRenderInitializeArgs
                            {
                                LocalStream = LocalStream,
                                RemoteStream = remoteStream,
                                ClockRate = registration.ClockRate
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Could not initialize remote video render provider.", ex);
                        }
                        // Attached to the local track even if initialization failed above.
                        LocalStream.VideoTracks[0].AddVideoRender(remoteVideoRenderProvider);
                    }

                    var codecs = new List<VideoCodec>();
                    // One decoder per matching format; a decoder that fails to create is skipped,
                    // so codecs may be shorter than formats.
                    for (int i = 0; i < registrations.Count; i++)
                    {
                        VideoCodec codec;
                        Log.InfoFormat("Creating video decoder: {0}", registrations[i].Key);
                        try
                        {
                            codec = registrations[i].CreateCodec(CodecUsage.Decoder, e.Conference, e.Link, e.Link.PeerId, e.Link.PeerState);
                            // The decoder takes the negotiated payload type, which may differ from
                            // any static one.
                            codec.PayloadType = formats[i].PayloadType;
                            codecs.Add(codec);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Could not create video decoder: {0}", registrations[i].Key), ex);
                        }
                    }

                    var remoteVideoCaptureProvider = new RemoteVideoCaptureProvider(e.Link, e.NegotiatedStream, this, e.StreamIndex, codecs.ToArray(), remoteVideoRenderProvider, JitterBufferLength, JitterBufferMaxLength, NackBufferLength);
                    remoteVideoCaptureProvider.DropPacketProbability = IncomingDropPacketProbability;
                    remoteVideoCaptureProvider.DelayPacketProbability = IncomingDelayPacketProbability;
                    remoteVideoCaptureProvider.DelayPacketMaximum = IncomingDelayPacketMaximum;
                    remoteVideoCaptureProvider.DisablePLI = DisablePLI;
                    remoteVideoCaptureProvider.BypassDecode = BypassDecode;
                    remoteVideoCaptureProvider.DisableJitterBuffer = DisableJitterBuffer;
                    remoteVideoCaptureProvider.DisableNackBuffer = DisableNackBuffer;
                    remoteVideoCaptureProvider.DelayDecodeOnPendingKeyFrame = DelayDecodeOnPendingKeyFrame;

                    try
                    {
                        remoteVideoCaptureProvider.StartInternal();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not start remote video capture provider.", ex);
                    }

                    var localVideoRenderProvider = e.Link.GetLocalVideoRenderProvider(e.StreamIndex);
                    if (localVideoRenderProvider != null)
                    {
                        try
                        {
                            localVideoRenderProvider.InitializeInternal(new VideoRenderInitializeArgs
                            {
                                LocalStream = LocalStream,
                                RemoteStream = remoteStream,
                                ClockRate = registration.ClockRate
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Could not initialize local video render provider.", ex);
                        }
                    }
                    // The remote track is added to the remote stream last, after its render is
                    // attached.
                    var remoteVideoTrack = MediaStreamTrack.FromVideoCapture(remoteVideoCaptureProvider, false);
                    if (localVideoRenderProvider != null)
                    {
                        remoteVideoTrack.AddVideoRender(localVideoRenderProvider);
                    }
                    remoteStream.AddVideoTrack(remoteVideoTrack);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not process video stream link up event.", ex);
            }
        }

        private void OnStreamLinkDown(StreamLinkDownArgs e)
        {
            try
            {
                // Removes the remote stream from the link and ends it; null means link-up never
                // created one.
                var remoteStream = e.Link.GetDeleteRemoteStream();
                if (remoteStream != null)
                {
                    remoteStream.End();
                }

                if (LocalStream.VideoTracks.Length > 0)
                {
                    var localVideoTrack = LocalStream.VideoTracks[0];
                    var remoteVideoRenderProvider = e.Link.GetRemoteVideoRenderProvider(e.StreamIndex);
                    if (remoteVideoRenderProvider != null)
                    {
                        // Detach from the local track before destroying, so capture stops feeding
                        // a destroyed provider.
                        localVideoTrack.RemoveVideoRender(remoteVideoRenderProvider);
                        e.Link.UnsetRemoteVideoRenderProvider(e.StreamIndex);
                        remoteVideoRenderProvider.DestroyInternal();
                    }
                }

                // Runs even without local video tracks, because the local render provider was set
                // at link init regardless.
                e.Link.UnsetLocalVideoRenderProvider(e.StreamIndex);
            }
            catch (Exception ex)
            {
                Log.Error("Could not process video stream link down event.", ex);
            }
        }
    }
}
