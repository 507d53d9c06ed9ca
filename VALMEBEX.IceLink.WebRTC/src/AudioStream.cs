using System;
using System.Collections.Generic;
using System.Text;
using VALMEBEX;
using VALMEBEX.IceLink;

#if DESKTOP
using System.Security.Cryptography.X509Certificates;
#else
using System.Linq;
#endif

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// An audio stream.
    /// </summary>
    public class AudioStream : BaseWebRTCStream {

        private static string _PcmuEncodingName = "PCMU";
        private static string _PcmaEncodingName = "PCMA";
        private static string _OpusEncodingName = "opus";

        private static int _PcmuPayloadType = 0;
        private static int _PcmaPayloadType = 8;

        private static Dictionary<string, AudioRegistration> RegistrationsHash;
        private static List<AudioRegistration> RegistrationsList;
        private static List<AudioRegistration> PreferredRegistrationsList;
        private static object RegistrationsLock;

        private LocalMediaStream LocalStream;

        private int _OutgoingDropPacketProbability = 0;
        private int _IncomingDropPacketProbability = 0;
        private int _OutgoingDelayPacketProbability = 0;
        private int _IncomingDelayPacketProbability = 0;
        private int _OutgoingDelayPacketMaximum = 0;
        private int _IncomingDelayPacketMaximum = 0;

        static AudioStream () {
            RegistrationsHash = new Dictionary<string, AudioRegistration>();
            RegistrationsList = new List<AudioRegistration>();
            PreferredRegistrationsList = new List<AudioRegistration>();
            RegistrationsLock = new object();

            try {
                //register codecs
                RegisterCodec(_PcmuEncodingName, 8000, 1, _PcmuPayloadType, CreatePcmuCodec, false);
                RegisterCodec(_PcmaEncodingName, 8000, 1, _PcmaPayloadType, CreatePcmaCodec, false);
            }
            catch (Exception ex) {
                VALMEBEX.Log.Fatal("Could not register default audio stream formats.", ex);
            }
        }

        /// <summary>
        /// Creates a new audio stream. DTLS will be offered by default.
        /// </summary>
        /// <param name="localStream">The local media stream.</param>
        public AudioStream (LocalMediaStream localStream)
            : this(localStream, true) {
        }

        /// <summary>
        /// Creates a new audio stream.
        /// </summary>
        /// <param name="localStream">The local media stream.</param>
        /// <param name="offerDtls">if set to <c>true</c> offer DTLS.</param>
        public AudioStream (LocalMediaStream localStream, bool offerDtls)
            : this(localStream, offerDtls, GetStreamFormats()) {
        }

        /// <summary>
        /// Creates a new audio stream.
        /// </summary>
        /// <param name="localStream">The local media stream.</param>
        /// <param name="offerDtls">if set to <c>true</c> offer DTLS.</param>
        /// <param name="formats">The formats.</param>
        public AudioStream (LocalMediaStream localStream, bool offerDtls, StreamFormat[] formats)
            : base(StreamType.Audio, StreamProtocol.Rtp, formats, offerDtls) {

            if (localStream == null) {
                throw new Exception("localStream cannot be null.");
            }
            LocalStream = localStream;
            MaxQueuedPackets = 50;

            OnLinkInit += new SingleAction<StreamLinkInitArgs>(OnStreamLinkInit);
            OnLinkUp += new SingleAction<StreamLinkUpArgs>(OnStreamLinkUp);
            OnLinkDown += new SingleAction<StreamLinkDownArgs>(OnStreamLinkDown);
        }

        /// <summary>
        /// Gets the name of the PCMU encoding.
        /// </summary>
        /// <value>
        /// The name of the PCMU encoding.
        /// </value>
        public static string PcmuEncodingName {
            get {
                return _PcmuEncodingName;
            }
        }

        /// <summary>
        /// Gets the name of the PCMA encoding.
        /// </summary>
        /// <value>
        /// The name of the PCMA encoding.
        /// </value>
        public static string PcmaEncodingName {
            get {
                return _PcmaEncodingName;
            }
        }

        /// <summary>
        /// Gets the name of the Opus encoding.
        /// </summary>
        /// <value>
        /// The name of the Opus encoding.
        /// </value>
        public static string OpusEncodingName {
            get {
                return _OpusEncodingName;
            }
        }

        /// <summary>
        /// Gets the PCMU payload type.
        /// </summary>
        /// <value>
        /// The PCMU payload type.
        /// </value>
        public static int PcmuPayloadType {
            get {
                return _PcmuPayloadType;
            }
        }

        /// <summary>
        /// Gets the PCMA payload type.
        /// </summary>
        /// <value>
        /// The PCMA payload type.
        /// </value>
        public static int PcmaPayloadType {
            get {
                return _PcmaPayloadType;
            }
        }

        private static AudioCodec CreatePcmuCodec () {
            return new PcmuCodec();
        }

        private static AudioCodec CreatePcmaCodec () {
            return new PcmaCodec();
        }

        /// <summary>
        /// Registers an audio codec.
        /// </summary>
        /// <param name="encodingName">Name of the encoding.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channels">The number of channels.</param>
        /// <param name="createCodec">The function used to create the codec.</param>
        public static void RegisterCodec (string encodingName, int clockRate, int channels, EmptyFunction<AudioCodec> createCodec) {
            RegisterCodec(encodingName, clockRate, channels, createCodec, false);
        }

        /// <summary>
        /// Registers an audio codec.
        /// </summary>
        /// <param name="encodingName">Name of the encoding.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channels">The number of channels.</param>
        /// <param name="createCodec">The function used to create the codec.</param>
        /// <param name="preferred">A value indicating whether the codec is preferred.</param>
        public static void RegisterCodec (string encodingName, int clockRate, int channels, EmptyFunction<AudioCodec> createCodec, bool preferred) {
            RegisterCodec(encodingName, clockRate, channels, -1, createCodec, preferred);
        }

        /// <summary>
        /// Registers an audio codec.
        /// </summary>
        /// <param name="encodingName">Name of the encoding.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channels">The number of channels.</param>
        /// <param name="staticPayloadType">Static payload type (negative value indicates 'no static payload type').</param>
        /// <param name="createCodec">The function used to create the codec.</param>
        public static void RegisterCodec (string encodingName, int clockRate, int channels, int staticPayloadType, EmptyFunction<AudioCodec> createCodec) {
            RegisterCodec(encodingName, clockRate, channels, staticPayloadType, createCodec, false);
        }

        /// <summary>
        /// Registers an audio codec.
        /// </summary>
        /// <param name="encodingName">Name of the encoding.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channels">The number of channels.</param>
        /// <param name="staticPayloadType">Static payload type (negative value indicates 'no static payload type').</param>
        /// <param name="createCodec">The function used to create the codec.</param>
        /// <param name="preferred">A value indicating whether the codec is preferred.</param>
        public static void RegisterCodec (string encodingName, int clockRate, int channels, int staticPayloadType, EmptyFunction<AudioCodec> createCodec, bool preferred) {
            if (encodingName == null) {
                throw new Exception("Encoding name cannot be null.");
            }
            if (clockRate < 0) {
                throw new Exception("Clock rate cannot be negative.");
            }
            if (staticPayloadType > 127) {
                throw new Exception("Static payload types cannot be greater than 127.");
            }
            if (staticPayloadType >= 72 && staticPayloadType <= 76) {
                throw new Exception("Payload types 72-76 are reserved for RTCP conflict avoidance.");
            }

            AudioRegistration registration = new AudioRegistration() {
                EncodingName = encodingName,
                ClockRate = clockRate,
                Channels = channels,
                StaticPayloadType = staticPayloadType,
                CreateCodecCallback = createCodec,
                Preferred = preferred
            };

            lock (RegistrationsLock) {
                AudioRegistration existingRegistration = null;
                if (RegistrationsHash.TryGetValue(registration.Key, out existingRegistration)) {
                    VALMEBEX.Log.WarnFormat("Overwriting existing audio codec registration ({0}).", registration.Key);
                    RegistrationsList.Remove(existingRegistration);
                    PreferredRegistrationsList.Remove(existingRegistration);
                }
                RegistrationsHash[registration.Key] = registration;
                if (registration.Preferred) {
                    PreferredRegistrationsList.Add(registration);
                }
                else {
                    RegistrationsList.Add(registration);
                }
            }
        }

        internal static AudioRegistration[] GetRegistrations () {
            List<AudioRegistration> registrations = new List<AudioRegistration>();
            
            lock (RegistrationsLock) {
                foreach (AudioRegistration registration in PreferredRegistrationsList) {
                    registrations.Add(registration);
                }
                foreach (AudioRegistration registration in RegistrationsList) {
                    registrations.Add(registration);
                }
            }

            return registrations.ToArray();
        }

        internal static AudioRegistration[] GetRegistrations (string encodingName) {
            List<AudioRegistration> registrations = new List<AudioRegistration>();

            lock (RegistrationsLock) {
                foreach (AudioRegistration registration in PreferredRegistrationsList) {
                    if (registration.EncodingName.ToLower() == encodingName.ToLower()) {
                        registrations.Add(registration);
                    }
                }
                foreach (AudioRegistration registration in RegistrationsList) {
                    if (registration.EncodingName.ToLower() == encodingName.ToLower()) {
                        registrations.Add(registration);
                    }
                }
            }

            return registrations.ToArray();
        }

        private static StreamFormat[] GetStreamFormats () {
            List<StreamFormat> formats = new List<StreamFormat>();
            foreach (AudioRegistration registration in GetRegistrations()) {
                formats.Add(new StreamFormat(registration.StaticPayloadType, registration.EncodingName, registration.ClockRate, registration.EncodingParameters));
            }
            return formats.ToArray();
        }

        /// <summary>
        /// Gets or sets the probability of dropping a packet. Equivalent to OutgoingDropPacketProbability.
        /// </summary>
        public int DropPacketProbability {
            get {
                return OutgoingDropPacketProbability;
            }
            set {
                OutgoingDropPacketProbability = value;
            }
        }

        /// <summary>
        /// Gets or sets the probability of dropping an outgoing packet.
        /// </summary>
        public int OutgoingDropPacketProbability {
            get {
                return _OutgoingDropPacketProbability;
            }
            set {
                _OutgoingDropPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
            }
        }

        /// <summary>
        /// Gets or sets the probability of dropping an incoming packet.
        /// </summary>
        public int IncomingDropPacketProbability {
            get {
                return _IncomingDropPacketProbability;
            }
            set {
                _IncomingDropPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
            }
        }

        /// <summary>
        /// Gets or sets the probability of delaying a packet. Equivalent to OutgoingDelayPacketProbability.
        /// </summary>
        public int DelayPacketProbability {
            get {
                return OutgoingDelayPacketProbability;
            }
            set {
                OutgoingDelayPacketProbability = value;
            }
        }

        /// <summary>
        /// Gets or sets the probability of delaying an outgoing packet.
        /// </summary>
        public int OutgoingDelayPacketProbability {
            get {
                return _OutgoingDelayPacketProbability;
            }
            set {
                _OutgoingDelayPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
            }
        }

        /// <summary>
        /// Gets or sets the probability of delaying an incoming packet.
        /// </summary>
        public int IncomingDelayPacketProbability {
            get {
                return _IncomingDelayPacketProbability;
            }
            set {
                _IncomingDelayPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
            }
        }

        /// <summary>
        /// Gets or sets the max delay in milliseconds for delaying a packet. Equivalent to OutgoingDelayPacketMaximum.
        /// </summary>
        public int DelayPacketMaximum {
            get {
                return OutgoingDelayPacketMaximum;
            }
            set {
                OutgoingDelayPacketMaximum = value;
            }
        }

        /// <summary>
        /// Gets or sets the max delay in milliseconds for delaying an outgoing packet.
        /// </summary>
        public int OutgoingDelayPacketMaximum {
            get {
                return _OutgoingDelayPacketMaximum;
            }
            set {
                _OutgoingDelayPacketMaximum = MathAssistant.Max(value, 0);
            }
        }

        /// <summary>
        /// Gets or sets the max delay in milliseconds for delaying an incoming packet.
        /// </summary>
        public int IncomingDelayPacketMaximum {
            get {
                return _IncomingDelayPacketMaximum;
            }
            set {
                _IncomingDelayPacketMaximum = MathAssistant.Max(value, 0);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to disable packet loss concealment on audio decoding.
        /// </summary>
        public bool DisablePLC { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to bypass codec processing (encode and decode). Equivalent to BypassEncode and BypassDecode set to the same value.
        /// </summary>
        public bool BypassCodec {
            get {
                return BypassEncode || BypassDecode;
            }
            set {
                BypassEncode = value;
                BypassDecode = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to bypass codec encoding.
        /// </summary>
        public bool BypassEncode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to bypass codec decoding.
        /// </summary>
        public bool BypassDecode { get; set; }

        private int _JitterBufferLength = 100;
        /// <summary>
        /// Gets or sets the jitter buffer length in milliseconds. The default value is 100 milliseconds.
        /// </summary>
        public int JitterBufferLength {
            get {
                return _JitterBufferLength;
            }
            set {
                _JitterBufferLength = MathAssistant.Max(value, 0);
            }
        }

        private int _JitterBufferMaxLength = 300;
        /// <summary>
        /// Gets or sets the maximum jitter buffer length in milliseconds. The default value is 300 milliseconds.
        /// </summary>
        public int JitterBufferMaxLength {
            get {
                return _JitterBufferMaxLength;
            }
            set {
                _JitterBufferMaxLength = MathAssistant.Max(value, 0);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to disable the packet jitter buffer.
        /// </summary>
        public bool DisableJitterBuffer { get; set; }

        private void OnStreamLinkInit (StreamLinkInitArgs e) {
            try {
                //get local audio render provider
                SingleFunction<CreateAudioRenderProviderArgs, AudioRenderProvider> createAudioRenderProvider = LocalStream.CreateAudioRenderProvider;
                if (createAudioRenderProvider == null) {
                    Log.Error("Audio stream initialized for a new peer link, but local media stream has been stopped!");
                    return;
                }

                //configure local audio render provider
                AudioRenderProvider localAudioRenderProvider = createAudioRenderProvider(
                    new CreateAudioRenderProviderArgs() {
                        PeerId = e.PeerId,
                        PeerState = e.PeerState
                    }
                );
                if (localAudioRenderProvider == null) {
                    Log.Warn("Audio stream initialized for a new peer link, but no audio render provider could be found. Incoming audio will be discarded. GetMediaArgs.CreateAudioRenderProvider must be set to render audio media (no default exists for this platform).");
                    return;
                }

                //set initialized audio render into link instance
                e.Link.SetLocalAudioRenderProvider(localAudioRenderProvider, e.StreamIndex);
            }
            catch (Exception ex) {
                Log.Error("Could not process audio stream link init event.", ex);
            }
        }

        private void OnStreamLinkUp (StreamLinkUpArgs e) {
            try {
                //see if there is anything to do
                if (e.NegotiatedStream == null) {
                    Log.Error("Could not find negotiated audio stream. Perhaps the peer did not include an audio stream in their offer/answer.");
                    return;
                }

                //find matching audio registrations
                List<StreamFormat> negotiatedFormats = new List<StreamFormat>();
                List<AudioRegistration> audioRegistrations = new List<AudioRegistration>();
                foreach (StreamFormat format in e.NegotiatedStream.Formats) {
                    foreach (AudioRegistration audioRegistration in GetRegistrations(format.EncodingName)) {
                        if (audioRegistration.ClockRate == format.ClockRate && audioRegistration.EncodingParameters == format.EncodingParameters) {
                            negotiatedFormats.Add(format);
                            audioRegistrations.Add(audioRegistration);
                        }
                    }
                }
                if (audioRegistrations.Count > 0) {
                    //get preferred format
                    StreamFormat trueFormat = negotiatedFormats[0];
                    AudioRegistration trueRegistration = audioRegistrations[0];

                    //get remote media stream
                    MediaStream remoteStream = e.Link.GetInsertRemoteStream();

                    //optionally bind local audio sender
                    RemoteAudioRenderProvider remoteAudioRenderProvider = null;
                    if (LocalStream.AudioTracks.Length > 0) {
                        //create and bind remote audio render provider
                        remoteAudioRenderProvider = new RemoteAudioRenderProvider(e.Conference, e.Link, this, trueFormat, trueRegistration);
                        remoteAudioRenderProvider.DropPacketProbability = OutgoingDropPacketProbability;
                        remoteAudioRenderProvider.DelayPacketProbability = OutgoingDelayPacketProbability;
                        remoteAudioRenderProvider.DelayPacketMaximum = OutgoingDelayPacketMaximum;
                        remoteAudioRenderProvider.BypassEncode = BypassEncode;
                        e.Link.SetRemoteAudioRenderProvider(remoteAudioRenderProvider, e.StreamIndex);
                        try {
                            remoteAudioRenderProvider.InitializeInternal(new AudioRenderInitializeArgs() {
                                LocalStream = LocalStream,
                                RemoteStream = remoteStream,
                                ClockRate = trueRegistration.ClockRate,
                                Channels = trueRegistration.Channels
                            });
                        }
                        catch (Exception initEx) {
                            Log.Error("Could not initialize remote audio render provider.", initEx);
                        }
                        LocalStream.AudioTracks[0].AddAudioRender(remoteAudioRenderProvider);
                    }

                    //create decoders
                    List<AudioCodec> decoders = new List<AudioCodec>();
                    for (int i = 0; i < audioRegistrations.Count; i++) {
                        AudioCodec decoder = null;

                        Log.InfoFormat("Creating audio decoder: {0}", audioRegistrations[i].Key);
                        try {
                            decoder = audioRegistrations[i].CreateCodec(
                                CodecUsage.Decoder,
                                e.Conference,
                                e.Link,
                                e.Link.PeerId,
                                e.Link.PeerState
                            );
                            decoder.PayloadType = negotiatedFormats[i].PayloadType;
                            decoders.Add(decoder);
                        }
                        catch (Exception createAudioDecoderEx) {
                            Log.Error(String.Format("Could not create audio decoder: {0}", audioRegistrations[i].Key), createAudioDecoderEx);
                        }
                    }

                    //create and bind remote audio capture provider
                    RemoteAudioCaptureProvider remoteAudioCaptureProvider = new RemoteAudioCaptureProvider(e.Link, e.NegotiatedStream, this, e.StreamIndex,
                        decoders.ToArray(),
                        remoteAudioRenderProvider,
                        JitterBufferLength,
                        JitterBufferMaxLength
                    );
                    remoteAudioCaptureProvider.DropPacketProbability = IncomingDropPacketProbability;
                    remoteAudioCaptureProvider.DelayPacketProbability = IncomingDelayPacketProbability;
                    remoteAudioCaptureProvider.DelayPacketMaximum = IncomingDelayPacketMaximum;
                    remoteAudioCaptureProvider.DisablePLC = DisablePLC;
                    remoteAudioCaptureProvider.BypassDecode = BypassDecode;
                    remoteAudioCaptureProvider.DisableJitterBuffer = DisableJitterBuffer;
                    try {
                        remoteAudioCaptureProvider.StartInternal();
                    }
                    catch (Exception startEx) {
                        Log.Error("Could not start remote audio capture provider.", startEx);
                    }

                    //optionally bind local audio render provider as track
                    AudioRenderProvider localAudioRenderProvider = e.Link.GetLocalAudioRenderProvider(e.StreamIndex);
                    if (localAudioRenderProvider != null) {
                        try {
                            localAudioRenderProvider.InitializeInternal(new AudioRenderInitializeArgs() {
                                LocalStream = LocalStream,
                                RemoteStream = remoteStream,
                                ClockRate = trueRegistration.ClockRate,
                                Channels = trueRegistration.Channels
                            });
                        }
                        catch (Exception initEx) {
                            Log.Error("Could not initialize local audio render provider.", initEx);
                        }
                    }
                    MediaStreamTrack remoteAudioTrack = MediaStreamTrack.FromAudioCapture(remoteAudioCaptureProvider, false);
                    if (localAudioRenderProvider != null) {
                        remoteAudioTrack.AddAudioRender(localAudioRenderProvider);
                    }
                    remoteStream.AddAudioTrack(remoteAudioTrack);
                }
                else {
                    Log.Warn("No matching audio registrations found for active audio stream.");
                }
            }
            catch (Exception ex) {
                Log.Error("Could not process audio stream link up event.", ex);
            }
        }

        private void OnStreamLinkDown (StreamLinkDownArgs e) {
            try {
                MediaStream remoteStream = e.Link.GetDeleteRemoteStream();
                if (remoteStream != null) {
                    remoteStream.End();
                }

                //get remote audio render provider
                if (LocalStream.AudioTracks.Length > 0) {
                    MediaStreamTrack _localVideoTrack = LocalStream.AudioTracks[0];
                    RemoteAudioRenderProvider remoteAudioRenderProvider = e.Link.GetRemoteAudioRenderProvider(e.StreamIndex);
                    if (remoteAudioRenderProvider != null) {
                        _localVideoTrack.RemoveAudioRender(remoteAudioRenderProvider);
                        e.Link.UnsetRemoteAudioRenderProvider(e.StreamIndex);
                        remoteAudioRenderProvider.DestroyInternal();
                    }
                }

                //unset local audio render provider
                e.Link.UnsetLocalAudioRenderProvider(e.StreamIndex);
            }
            catch (Exception ex) {
                Log.Error("Could not process audio stream link down event.", ex);
            }
        }
    }
}
