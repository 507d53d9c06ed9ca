/*
 * Declares the library's contracts for pipeline elements, tracks, media, streams, synchronization
 * and platform services. Pipeline elements link through the paired IInput and IOutput interfaces,
 * whose self-referencing type parameters tie each element to one family of frame, buffer, buffer
 * collection and format types. IMediaInput and IMediaOutput add frame and control-frame handling,
 * SDP hooks, statistics and bitrate limits to that pairing, and IVideoInput and IVideoOutput fix
 * the parameters to the video types. Media objects expose tracks, tracks expose source inputs or
 * sink outputs, and asynchronous operations return Future values.
 */
namespace VALMEBEX.IceLink {
    /// <summary>
    /// An input's links (Input, Inputs and the add and remove methods) are all TIOutput, while
    /// IOutput's links are TIInput, so each side links only to the other side's type. The six
    /// parameters must form one consistent family: TFrame has to be a MediaFrame over the same
    /// TBuffer, TBufferCollection and TFormat, so elements of different format families cannot be
    /// wired together without a compile error.
    /// </summary>
    public interface IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> : VALMEBEX.IceLink.IElement
        where TIOutput : VALMEBEX.IceLink.IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIInput : VALMEBEX.IceLink.IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TFrame : VALMEBEX.IceLink.MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : VALMEBEX.IceLink.MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : VALMEBEX.IceLink.MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : VALMEBEX.IceLink.MediaFormat<TFormat> {
        TFormat InputFormat { get; }
        TIOutput Input { get; }
        TIOutput[] Inputs { get; }
        /// <summary>
        /// Links are added singly or as an array and removed singly, as an array or all at once;
        /// only the single-item RemoveInput returns a result.
        /// </summary>
        void AddInput(TIOutput input);
        void AddInputs(TIOutput[] inputs);
        bool RemoveInput(TIOutput input);
        void RemoveInputs(TIOutput[] inputs);
        void RemoveInputs();
        string PipelineJsonFromInput { get; }
    }

    /// <summary>
    /// Adds source-input selection, start and stop, mute and lifecycle events, and encoding and
    /// simulcast settings to IMedia. TLocalMedia only has to be a reference type, and Start and
    /// Stop return a Future of it, so callers get the implementing media type back without a cast.
    /// </summary>
    public interface ILocalMedia<TLocalMedia, TIAudioTrack, TIVideoTrack> : VALMEBEX.IceLink.IMedia<TIAudioTrack, TIVideoTrack>
        where TLocalMedia : class
        where TIAudioTrack : VALMEBEX.IceLink.IAudioTrack
        where TIVideoTrack : VALMEBEX.IceLink.IVideoTrack {
        VALMEBEX.IceLink.LocalMediaState State { get; }
        /// <summary>
        /// The available source inputs are listed through Futures, while the current selection is a
        /// plain property; the Change methods return Future&lt;object&gt;, so callers wait on the
        /// future rather than read a typed result.
        /// </summary>
        VALMEBEX.IceLink.Future<VALMEBEX.IceLink.SourceInput[]> GetAudioSourceInputs();
        VALMEBEX.IceLink.Future<VALMEBEX.IceLink.SourceInput[]> GetVideoSourceInputs();
        VALMEBEX.IceLink.SourceInput AudioSourceInput { get; set; }
        VALMEBEX.IceLink.SourceInput VideoSourceInput { get; set; }
        VALMEBEX.IceLink.Future<object> ChangeAudioSourceInput(VALMEBEX.IceLink.SourceInput audioSourceInput);
        VALMEBEX.IceLink.Future<object> ChangeVideoSourceInput(VALMEBEX.IceLink.SourceInput videoSourceInput);
        VALMEBEX.IceLink.Future<TLocalMedia> Start();
        VALMEBEX.IceLink.Future<TLocalMedia> Stop();
        /// <summary>
        /// All eight events are Action0, so their handlers get no arguments and read any details
        /// from State or the tracks.
        /// </summary>
        event VALMEBEX.IceLink.Action0 OnAudioMuted;
        event VALMEBEX.IceLink.Action0 OnVideoMuted;
        event VALMEBEX.IceLink.Action0 OnAudioUnmuted;
        event VALMEBEX.IceLink.Action0 OnVideoUnmuted;
        event VALMEBEX.IceLink.Action0 OnAudioStarted;
        event VALMEBEX.IceLink.Action0 OnVideoStarted;
        event VALMEBEX.IceLink.Action0 OnAudioStopped;
        event VALMEBEX.IceLink.Action0 OnVideoStopped;
        VALMEBEX.IceLink.AudioEncodingConfig AudioEncoding { get; }
        VALMEBEX.IceLink.AudioEncodingConfig[] AudioEncodings { get; set; }
        VALMEBEX.IceLink.VideoEncodingConfig VideoEncoding { get; }
        VALMEBEX.IceLink.VideoEncodingConfig[] VideoEncodings { get; set; }
        /// <summary>
        /// Simulcast is set per kind by a disable flag, an encoding count and a preferred bitrate;
        /// only video adds bits per pixel and a degradation preference.
        /// </summary>
        bool AudioSimulcastDisabled { get; set; }
        int AudioSimulcastEncodingCount { get; set; }
        int AudioSimulcastPreferredBitrate { get; set; }
        bool VideoSimulcastDisabled { get; set; }
        int VideoSimulcastEncodingCount { get; set; }
        int VideoSimulcastPreferredBitrate { get; set; }
        double VideoSimulcastBitsPerPixel { get; set; }
        VALMEBEX.IceLink.VideoDegradationPreference VideoSimulcastDegradationPreference { get; set; }
    }

    /// <summary>
    /// Deactivated and Muted can be set through this interface; Persistent, Disabled, Paused and
    /// Label can only be read here.
    /// </summary>
    public interface IMediaElement : VALMEBEX.IceLink.IElement {
        bool Persistent { get; }
        bool Deactivated { get; set; }
        bool Disabled { get; }
        bool Paused { get; }
        string Label { get; }
        bool Muted { get; set; }
        bool Destroy();
    }

    /// <summary>
    /// The receiving side of a media element. Its constraints require the media variants of both
    /// link types, so a media input can link only to media outputs.
    /// </summary>
    public interface IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> : VALMEBEX.IceLink.IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, VALMEBEX.IceLink.IElement, VALMEBEX.IceLink.IMediaElement
        where TIOutput : VALMEBEX.IceLink.IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIInput : VALMEBEX.IceLink.IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TFrame : VALMEBEX.IceLink.MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : VALMEBEX.IceLink.MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : VALMEBEX.IceLink.MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : VALMEBEX.IceLink.MediaFormat<TFormat> {
        VALMEBEX.IceLink.ProcessFramePolicy ProcessFramePolicy { get; set; }
        /// <summary>
        /// Mirrors IMediaOutput: this side raises control frames and processes their responses,
        /// while an output processes control frames and raises the responses.
        /// </summary>
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.MediaControlFrame[]> OnRaiseControlFrames;
        event VALMEBEX.IceLink.Action1<TFrame> OnProcessFrame;
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.MediaControlFrame[]> OnProcessControlFrameResponses;
        event VALMEBEX.IceLink.Action0 OnDisabledChange;
        event VALMEBEX.IceLink.Action0 OnPausedChange;
        bool ProcessFrame(TFrame frame);
        void ProcessControlFrameResponses(VALMEBEX.IceLink.MediaControlFrame[] controlFrameResponses);
        /// <summary>
        /// Returns an Error rather than void; the two flags separate offer from answer and local
        /// from remote description, which gives four combinations to handle.
        /// </summary>
        VALMEBEX.IceLink.Error ProcessSdpMediaDescriptionFromInput(VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription);
        void ProcessTrackStatsFromInput(VALMEBEX.IceLink.MediaTrackStats trackStats);
        void ProcessSinkStatsFromInput(VALMEBEX.IceLink.MediaSinkStats sinkStats);
        bool InputMuted { get; }
        /// <summary>
        /// Synchronization source and RTP stream id can be set on the input side but are read-only
        /// on IMediaOutput.
        /// </summary>
        long InputSynchronizationSource { get; set; }
        string InputRtpStreamId { get; set; }
        bool InputDeactivated { get; }
        int MinInputBitrate { get; }
        int MaxInputBitrate { get; }
        VALMEBEX.IceLink.EncodingInfo MinInputEncoding { get; }
        VALMEBEX.IceLink.EncodingInfo MaxInputEncoding { get; }
        /// <summary>
        /// SystemDelay, GetPipelineSystemDelay, OnDisabledChange and OnPausedChange appear with the
        /// same signatures in IMediaOutput, so a class implementing both interfaces can satisfy
        /// each pair with a single member.
        /// </summary>
        long SystemDelay { get; }
        long GetPipelineSystemDelay(TFormat outputFormat);
    }

    /// <summary>
    /// The sending side of a media element, mirroring IMediaInput; besides the minimum and maximum
    /// bitrate and encoding it also declares target values, CCM sequence numbers, a synchronizable
    /// flag and Content.
    /// </summary>
    public interface IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> : VALMEBEX.IceLink.IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, VALMEBEX.IceLink.IElement, VALMEBEX.IceLink.IMediaElement
        where TIOutput : VALMEBEX.IceLink.IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIInput : VALMEBEX.IceLink.IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TFrame : VALMEBEX.IceLink.MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : VALMEBEX.IceLink.MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : VALMEBEX.IceLink.MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : VALMEBEX.IceLink.MediaFormat<TFormat> {
        /// <summary>
        /// OnRaiseFrame hands out TFrame, the same type that IMediaInput.ProcessFrame accepts, so a
        /// raised frame can be passed straight to a linked input.
        /// </summary>
        event VALMEBEX.IceLink.Action1<TFrame> OnRaiseFrame;
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.MediaControlFrame[]> OnRaiseControlFrameResponses;
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.MediaControlFrame[]> OnProcessControlFrames;
        event VALMEBEX.IceLink.Action0 OnDisabledChange;
        event VALMEBEX.IceLink.Action0 OnPausedChange;
        void ProcessControlFrames(VALMEBEX.IceLink.MediaControlFrame[] controlFrames);
        VALMEBEX.IceLink.Error ProcessSdpMediaDescriptionFromOutput(VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription);
        /// <summary>
        /// Incrementing and reading are separate calls, so a caller that needs the number it just
        /// produced reads it with a second call.
        /// </summary>
        void IncrementCcmSequenceNumber();
        int GetCcmSequenceNumber();
        void ProcessTrackStatsFromOutput(VALMEBEX.IceLink.MediaTrackStats trackStats);
        void ProcessSourceStatsFromOutput(VALMEBEX.IceLink.MediaSourceStats sourceStats);
        bool OutputMuted { get; }
        long OutputSynchronizationSource { get; }
        string OutputRtpStreamId { get; }
        bool OutputDeactivated { get; }
        bool OutputSynchronizable { get; }
        int MinOutputBitrate { get; }
        int MaxOutputBitrate { get; }
        int TargetOutputBitrate { get; }
        VALMEBEX.IceLink.EncodingInfo MinOutputEncoding { get; }
        VALMEBEX.IceLink.EncodingInfo MaxOutputEncoding { get; }
        VALMEBEX.IceLink.EncodingInfo TargetOutputEncoding { get; }
        string Content { get; }
        long SystemDelay { get; }
        long GetPipelineSystemDelay(TFormat outputFormat);
    }

    /// <summary>
    /// Adds bandwidth and bitrate caps, canonical names, mute flags, codec selection, simulcast
    /// mode and bitrate signalling to IStream.
    /// </summary>
    public interface IMediaStream : VALMEBEX.IceLink.IStream {
        int LocalBandwidth { get; set; }
        int RemoteBandwidth { get; }
        int MaxSendBitrate { get; set; }
        int MaxReceiveBitrate { get; set; }
        string LocalCanonicalName { get; }
        string RemoteCanonicalName { get; }
        bool InputMuted { get; set; }
        bool OutputMuted { get; set; }
        string[] PreferredCodecs { get; set; }
        /// <summary>
        /// Codecs are switched off by name; PreferredCodecs is a settable array of names.
        /// </summary>
        bool GetCodecDisabled(string name);
        void SetCodecDisabled(string name, bool disabled);
        VALMEBEX.IceLink.EncodingInfo RemoteEncoding { get; set; }
        VALMEBEX.IceLink.SimulcastMode SimulcastMode { get; set; }
        VALMEBEX.IceLink.MediaStreamInfo Info { get; }
        VALMEBEX.IceLink.TransportInfo ControlTransportInfo { get; }
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.EncodingInfo> OnLocalEncodingDisabled;
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.EncodingInfo> OnLocalEncodingEnabled;
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.BitrateRequest> OnDiscardBitrateRequest;
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.BitrateNotification> OnDiscardBitrateNotification;
        /// <summary>
        /// Both raise methods return a bool, and each has a matching OnDiscard event that carries
        /// the same argument type.
        /// </summary>
        bool RaiseBitrateRequest(VALMEBEX.IceLink.BitrateRequest bitrateRequest);
        bool RaiseBitrateNotification(VALMEBEX.IceLink.BitrateNotification bitrateNotification);
        bool RemoteMuted { get; set; }
    }

    /// <summary>
    /// Because this interface is internal, LocalMuted can be reached through it only inside the
    /// assembly; IMediaStream exposes InputMuted, OutputMuted and RemoteMuted but no LocalMuted.
    /// </summary>
    internal interface IMediaStreamMediaDescriptionRequirementsBase {
        bool LocalMuted { get; set; }
    }

    /// <summary>
    /// A track selects one source input and one sink output, lists the choices through Futures and
    /// raises parameterless lifecycle events; IVideoTrack extends it with size and frame grabbing.
    /// </summary>
    public interface IMediaTrack {
        event VALMEBEX.IceLink.Action0 OnMuted;
        event VALMEBEX.IceLink.Action0 OnUnmuted;
        event VALMEBEX.IceLink.Action0 OnStarted;
        event VALMEBEX.IceLink.Action0 OnStopped;
        event VALMEBEX.IceLink.Action0 OnDestroyed;
        VALMEBEX.IceLink.Future<VALMEBEX.IceLink.SourceInput[]> GetSourceInputs();
        VALMEBEX.IceLink.Future<VALMEBEX.IceLink.SinkOutput[]> GetSinkOutputs();
        VALMEBEX.IceLink.SourceInput SourceInput { get; set; }
        VALMEBEX.IceLink.SinkOutput SinkOutput { get; set; }
        VALMEBEX.IceLink.Future<object> ChangeSourceInput(VALMEBEX.IceLink.SourceInput sourceInput);
        VALMEBEX.IceLink.Future<object> ChangeSinkOutput(VALMEBEX.IceLink.SinkOutput sinkOutput);
        bool Muted { get; set; }
        bool Destroy();
    }

    /// <summary>
    /// OnStateChange passes the transport itself, so one handler attached to several transports can
    /// tell which one changed and read its State.
    /// </summary>
    internal interface IMediaTransport {
        string Id { get; }
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.IMediaTransport> OnStateChange;
        VALMEBEX.IceLink.MediaTransportState State { get; }
        VALMEBEX.IceLink.Rtp.IParameters Parameters { get; }
    }

    /// <summary>
    /// Each kind of track is reachable both as a single value and as an array. Audio level, gain,
    /// volume, mute flags, video size and frame grabbing are declared at media level, and Destroy
    /// returns void here, unlike IMediaTrack.Destroy.
    /// </summary>
    public interface IMedia<TIAudioTrack, TIVideoTrack>
        where TIAudioTrack : VALMEBEX.IceLink.IAudioTrack
        where TIVideoTrack : VALMEBEX.IceLink.IVideoTrack {
        string Id { get; set; }
        TIAudioTrack AudioTrack { get; }
        TIAudioTrack[] AudioTracks { get; }
        TIVideoTrack VideoTrack { get; }
        TIVideoTrack[] VideoTracks { get; }
        event VALMEBEX.IceLink.Action1<double> OnAudioLevel;
        int AudioLevelInterval { get; set; }
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.Size> OnVideoSize;
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.Size> OnVideoSizeChange;
        double AudioGain { get; set; }
        double AudioVolume { get; set; }
        bool AudioMuted { get; set; }
        bool VideoMuted { get; set; }
        VALMEBEX.IceLink.Size VideoSize { get; }
        VALMEBEX.IceLink.Future<VALMEBEX.IceLink.VideoBuffer> GrabVideoFrame();
        void Destroy();
        event VALMEBEX.IceLink.Action0 OnAudioDestroyed;
        event VALMEBEX.IceLink.Action0 OnVideoDestroyed;
    }

    /// <summary>
    /// The counterpart of IInput: its links are TIInput values, its format is OutputFormat, and
    /// TIOutput must name the implementing interface itself.
    /// </summary>
    public interface IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> : VALMEBEX.IceLink.IElement
        where TIOutput : VALMEBEX.IceLink.IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIInput : VALMEBEX.IceLink.IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TFrame : VALMEBEX.IceLink.MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : VALMEBEX.IceLink.MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : VALMEBEX.IceLink.MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : VALMEBEX.IceLink.MediaFormat<TFormat> {
        TFormat OutputFormat { get; }
        TIInput Output { get; }
        TIInput[] Outputs { get; }
        void AddOutput(TIInput output);
        void AddOutputs(TIInput[] outputs);
        bool RemoveOutput(TIInput output);
        void RemoveOutputs(TIInput[] outputs);
        void RemoveOutputs();
        string PipelineJsonFromOutput { get; }
    }

    /// <summary>
    /// Host facts that can be queried; only IsMobile, UseFipsAlgorithms and CryptoLibrary can also
    /// be set.
    /// </summary>
    public interface IPlatform {
        bool IsMobile { get; set; }
        bool IsLittleEndian { get; }
        VALMEBEX.IceLink.OperatingSystem OperatingSystem { get; }
        string OperatingSystemVersion { get; }
        VALMEBEX.IceLink.SourceLanguage SourceLanguage { get; }
        VALMEBEX.IceLink.Architecture Architecture { get; }
        int CoreCount { get; }
        long PhysicalMemory { get; }
        string MachineName { get; }
        string DirectorySeparator { get; }
        int ProcessId { get; }
        bool UseFipsAlgorithms { get; set; }
        VALMEBEX.IceLink.CryptoLibrary CryptoLibrary { get; set; }
    }

    /// <summary>
    /// A non-generic handle: because CastAndResolve takes the result as object, code holding only
    /// an IPromise can settle a promise without knowing its result type; both methods return a
    /// bool.
    /// </summary>
    public interface IPromise {
        bool Reject(System.Exception exception);
        bool CastAndResolve(object result);
    }

    /// <summary>
    /// The remote counterpart of ILocalMedia: it selects sink outputs instead of source inputs and
    /// declares no start, stop or encoding members.
    /// </summary>
    public interface IRemoteMedia<TIAudioTrack, TIVideoTrack> : VALMEBEX.IceLink.IMedia<TIAudioTrack, TIVideoTrack>
        where TIAudioTrack : VALMEBEX.IceLink.IAudioTrack
        where TIVideoTrack : VALMEBEX.IceLink.IVideoTrack {
        VALMEBEX.IceLink.Future<VALMEBEX.IceLink.SinkOutput[]> GetAudioSinkOutputs();
        VALMEBEX.IceLink.Future<VALMEBEX.IceLink.SinkOutput[]> GetVideoSinkOutputs();
        VALMEBEX.IceLink.SinkOutput AudioSinkOutput { get; set; }
        VALMEBEX.IceLink.SinkOutput VideoSinkOutput { get; set; }
        VALMEBEX.IceLink.Future<object> ChangeAudioSinkOutput(VALMEBEX.IceLink.SinkOutput audioSinkOutput);
        VALMEBEX.IceLink.Future<object> ChangeVideoSinkOutput(VALMEBEX.IceLink.SinkOutput videoSinkOutput);
    }

    public interface IStream {
        string Id { get; }
        string ExternalId { get; set; }
        string MediaDescriptionId { get; }
        VALMEBEX.IceLink.StreamType Type { get; }
        string Tag { get; set; }
        /// <summary>
        /// Direction has three forms: a read-only combined value, a settable local value and a
        /// read-only remote value; ChangeDirection takes a new direction and returns an Error, and
        /// OnDirectionChange passes no arguments.
        /// </summary>
        VALMEBEX.IceLink.StreamDirection Direction { get; }
        VALMEBEX.IceLink.StreamDirection LocalDirection { get; set; }
        VALMEBEX.IceLink.StreamDirection RemoteDirection { get; }
        VALMEBEX.IceLink.Error ChangeDirection(VALMEBEX.IceLink.StreamDirection newDirection);
        string Label { get; }
        event VALMEBEX.IceLink.Action0 OnDirectionChange;
        bool LocalSend { get; set; }
        bool LocalReceive { get; set; }
        bool RemoteSend { get; }
        bool RemoteReceive { get; }
        VALMEBEX.IceLink.StreamState State { get; }
        event VALMEBEX.IceLink.Action0 OnStateChange;
        VALMEBEX.IceLink.TransportInfo TransportInfo { get; }
    }

    /// <summary>
    /// Synchronize takes the master-role flag, and OnMasterSynchronizeContextReady hands a
    /// SynchronizeContext to its handlers.
    /// </summary>
    public interface ISynchronizableStream {
        string Id { get; }
        VALMEBEX.IceLink.StreamType Type { get; }
        string RemoteDescriptionMediaId { get; }
        VALMEBEX.IceLink.SynchronizeContext SynchronizeContext { get; set; }
        VALMEBEX.IceLink.ISynchronizer[] Synchronizers { get; }
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.SynchronizeContext> OnMasterSynchronizeContextReady;
        void Synchronize(bool master);
        bool OutputSynchronizationDisabled { get; set; }
    }

    /// <summary>
    /// Activate receives the role flag and the slave array in one call, and Master and Slaves read
    /// them back.
    /// </summary>
    public interface ISynchronizer {
        bool Active { get; }
        bool Master { get; }
        VALMEBEX.IceLink.ISynchronizer[] Slaves { get; }
        void Activate(bool master, VALMEBEX.IceLink.ISynchronizer[] slaves);
        long MasterSystemTimestamp { get; set; }
    }

    /// <summary>
    /// The interface fixes neither the unit nor the origin of the returned long.
    /// </summary>
    public interface ISystemClock {
        long GetTimestamp();
    }

    /// <summary>
    /// Declares no callback or event; Start takes an int timeout and Stop returns a bool.
    /// </summary>
    public interface ITimeoutTimer {
        void Start(int timeout);
        bool Stop();
    }

    /// <summary>
    /// Fixes IMediaInput to the video types and adds accepted minimum and maximum values for scale,
    /// frame rate, size, width and height.
    /// </summary>
    public interface IVideoInput : VALMEBEX.IceLink.IMediaInput<VALMEBEX.IceLink.IVideoOutput, VALMEBEX.IceLink.IVideoInput, VALMEBEX.IceLink.VideoFrame, VALMEBEX.IceLink.VideoBuffer, VALMEBEX.IceLink.VideoBufferCollection, VALMEBEX.IceLink.VideoFormat>, VALMEBEX.IceLink.IInput<VALMEBEX.IceLink.IVideoOutput, VALMEBEX.IceLink.IVideoInput, VALMEBEX.IceLink.VideoFrame, VALMEBEX.IceLink.VideoBuffer, VALMEBEX.IceLink.VideoBufferCollection, VALMEBEX.IceLink.VideoFormat>, VALMEBEX.IceLink.IElement, VALMEBEX.IceLink.IMediaElement, VALMEBEX.IceLink.IVideoElement {
        double MinInputScale { get; }
        double MaxInputScale { get; }
        double MinInputFrameRate { get; }
        double MaxInputFrameRate { get; }
        VALMEBEX.IceLink.Size MinInputSize { get; }
        VALMEBEX.IceLink.Size MaxInputSize { get; }
        int MinInputWidth { get; }
        int MaxInputWidth { get; }
        int MinInputHeight { get; }
        int MaxInputHeight { get; }
    }

    /// <summary>
    /// Fixes IMediaOutput to the video types; each video dimension has a minimum, maximum and
    /// target value, as the bitrate does.
    /// </summary>
    public interface IVideoOutput : VALMEBEX.IceLink.IMediaOutput<VALMEBEX.IceLink.IVideoOutput, VALMEBEX.IceLink.IVideoInput, VALMEBEX.IceLink.VideoFrame, VALMEBEX.IceLink.VideoBuffer, VALMEBEX.IceLink.VideoBufferCollection, VALMEBEX.IceLink.VideoFormat>, VALMEBEX.IceLink.IOutput<VALMEBEX.IceLink.IVideoOutput, VALMEBEX.IceLink.IVideoInput, VALMEBEX.IceLink.VideoFrame, VALMEBEX.IceLink.VideoBuffer, VALMEBEX.IceLink.VideoBufferCollection, VALMEBEX.IceLink.VideoFormat>, VALMEBEX.IceLink.IElement, VALMEBEX.IceLink.IMediaElement, VALMEBEX.IceLink.IVideoElement {
        double MinOutputScale { get; }
        double MaxOutputScale { get; }
        double TargetOutputScale { get; }
        double MinOutputFrameRate { get; }
        double MaxOutputFrameRate { get; }
        double TargetOutputFrameRate { get; }
        VALMEBEX.IceLink.Size MinOutputSize { get; }
        VALMEBEX.IceLink.Size MaxOutputSize { get; }
        VALMEBEX.IceLink.Size TargetOutputSize { get; }
        int MinOutputWidth { get; }
        int MaxOutputWidth { get; }
        int TargetOutputWidth { get; }
        int MinOutputHeight { get; }
        int MaxOutputHeight { get; }
        int TargetOutputHeight { get; }
        VALMEBEX.IceLink.VideoType VideoType { get; }
    }

    /// <summary>
    /// Per-codec disable flags for VP8, VP9, H.264 and H.265 sit beside the name-based codec
    /// methods inherited from IMediaStream.
    /// </summary>
    public interface IVideoStream : VALMEBEX.IceLink.IMediaStream, VALMEBEX.IceLink.IStream {
        bool Vp8Disabled { get; set; }
        bool Vp9Disabled { get; set; }
        bool H264Disabled { get; set; }
        bool H265Disabled { get; set; }
        event VALMEBEX.IceLink.Action1<long[]> OnDiscardKeyFrameRequest;
        void RaiseKeyFrameRequest(long[] synchronizationSources);
    }

    public interface IVideoTrack : VALMEBEX.IceLink.IMediaTrack {
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.Size> OnSize;
        event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.Size> OnSizeChange;
        VALMEBEX.IceLink.Size Size { get; }
        VALMEBEX.IceLink.Future<VALMEBEX.IceLink.VideoBuffer> GrabFrame();
    }

    public interface IViewSink<TView> {
        TView View { get; }
        VALMEBEX.IceLink.LayoutScale ViewScale { get; set; }
        bool ViewMirror { get; set; }
    }

    /// <summary>
    /// The constraint ties the sink's view type to TView, so ViewSink.View and View have the same
    /// static type.
    /// </summary>
    public interface IViewSinkableMedia<TView, TViewSink> : VALMEBEX.IceLink.IViewableMedia<TView>
        where TViewSink : VALMEBEX.IceLink.IViewSink<TView> {
        TViewSink ViewSink { get; }
    }

    public interface IViewableMedia<TView> {
        string Id { get; }
        TView View { get; }
    }

    /// <summary>
    /// Open, send and close take argument objects, and Close also has an overload with no
    /// arguments.
    /// </summary>
    public interface IWebSocket {
        int BufferedAmount { get; }
        bool IsOpen { get; }
        bool Secure { get; }
        void Open(VALMEBEX.IceLink.WebSocketOpenArgs openArgs);
        void Send(VALMEBEX.IceLink.WebSocketSendArgs sendArgs);
        void Close();
        void Close(VALMEBEX.IceLink.WebSocketCloseArgs closeArgs);
    }
}

namespace VALMEBEX.IceLink.Rtp {
    /// <summary>
    /// A settable StreamDirection for each of four header extensions plus the registry; because the
    /// interface is internal, it can be used only inside the assembly.
    /// </summary>
    internal interface IExtensionParameters {
        VALMEBEX.IceLink.StreamDirection AbsoluteSenderTimeDirection { get; set; }
        VALMEBEX.IceLink.StreamDirection SdesMidDirection { get; set; }
        VALMEBEX.IceLink.StreamDirection SdesRtpStreamIdDirection { get; set; }
        VALMEBEX.IceLink.StreamDirection SdesRepairedRtpStreamIdDirection { get; set; }
        VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry RtpHeaderExtensionRegistry { get; set; }
    }
}
