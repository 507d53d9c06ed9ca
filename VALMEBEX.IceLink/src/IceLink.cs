/*
 * Defines a data stream that collects data channels, a generic base that pushes stream state,
 * lock, connection id and traffic counters onto those channels, and several small helpers: DTLS
 * role negotiation, synthetic audio and video sources driven by timers, FEC settings, and
 * byte-level views over feedback control frames, FIR entries and generic NACK blocks. Channels
 * join the data stream through the constructor, AddChannel, or RaiseNewDataChannel when the
 * reliable transport reports one, and each passes through AttachToChannel so its sent and received
 * events feed the stream's counters. SDP handling builds a requirements object from SctpPort and
 * MaxMessageSize, hands it to the description manager, and on success copies the negotiated port
 * and message size back onto the SCTP transport. The frame classes read and write fields at fixed
 * offsets inside a DataBuffer rather than holding separate field values.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink {
	/// <summary>
	/// Concrete data stream that owns a DataChannelCollection and bridges the SCTP and reliable
	/// transports to its channels and to SDP negotiation.
	/// </summary>
	public class DataStream : DataStreamBase<DataChannel> {

		/// <summary>
		/// A new channel whose label starts with this prefix is handed to OnInternalChannel instead
		/// of OnChannel.
		/// </summary>
		private const string _InternalChannelLabelPrefix = "fm/";

		/// <summary>
		/// The default equals int.MaxValue held as a long; SDP processing may later push a
		/// negotiated size to the SCTP transport instead.
		/// </summary>
		private long _MaxMessageSize = 2147483647L;
		private VALMEBEX.IceLink.Reliable.Transport _ReliableDataTransport;

		/// <summary>
		/// Holds every channel, internal ones included; Channels filters internal ones out, while
		/// AllChannels returns this collection's values unfiltered.
		/// </summary>
		private DataChannelCollection _Channels = new DataChannelCollection();
		private DataStreamMediaDescriptionManager _DataStreamMediaDescriptionManager = new DataStreamMediaDescriptionManager();

		/// <summary>
		/// Force legacy channel matching algorithm for testing purposes.
		/// </summary>
		public bool LegacyChannelMatching { get; set; }

		/// <summary>
		/// Gets or sets the SCTP transport.
		/// </summary>
		/// <value>The SCTP transport.</value>
		internal VALMEBEX.IceLink.Sctp.Transport SctpTransport { get; set; }

		public long MaxMessageSize {
			get { 
				return _MaxMessageSize;
			}
			set {
				// A negative value is accepted only when it equals Sctp.Transport.Unset; any other
				// negative value throws and leaves the current size unchanged.
				if (value < 0 && value != VALMEBEX.IceLink.Sctp.Transport.Unset) {
					throw new Exception("Negative values for maximum message size on data streams are invalid.");
				}

				// Zero is still stored after the warning, so it takes effect like any other value.
				if (value == 0) {
					Log.Warn("Setting maximum message size of 0 bytes for Data Streams will signal rejection of SDPs containing data streams.");
				}
					
				_MaxMessageSize = value;
			}
		}

		/// <summary>
		/// Gets or sets the reliable data transport.
		/// </summary>
		/// <value>The reliable data transport.</value>
		internal VALMEBEX.IceLink.Reliable.Transport ReliableDataTransport {
			get {
				return _ReliableDataTransport;
			}
			set {
				// Assigning a transport subscribes RaiseNewDataChannel to its OnDataChannel event
				// so remotely opened channels reach this stream.
				if (value != null) {
					_ReliableDataTransport = value;
					value.OnDataChannel += RaiseNewDataChannel;
				} else {
					// Clearing unsubscribes from the held transport before dropping it, so a
					// closed stream stops getting channel notifications; clearing when nothing is
					// held does nothing.
					if (_ReliableDataTransport != null) {
						_ReliableDataTransport.OnDataChannel -= RaiseNewDataChannel;
						_ReliableDataTransport = null;
					}
				}
			}
		}

		/// <summary>
		/// Always reports false; assigning false is a silent no-op and only true throws.
		/// </summary>
		public override bool UseSdes {
			get { return false; }
			set {
				if (value == true)
					throw new Exception("SDES encryption is not supported on Data Streams.");
			}
		}

		/// <summary>
		/// Data streams expose no transport info, so callers must handle null here.
		/// </summary>
		public override TransportInfo TransportInfo {
			get { return null; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.DataStream"/> class.
		/// </summary>
		/// <param name="channel">Channel.</param>
		public DataStream(DataChannel channel) : this(new DataChannel[] { channel }) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.DataStream"/> class.
		/// </summary>
		/// <param name="channels">The <see cref="VALMEBEX.IceLink.DataChannel"/> instances to associate with the stream.</param>
		public DataStream(DataChannel[] channels) {
			// Every channel must still be unbound (StreamId null); the first one already bound
			// aborts construction with an exception naming its label.
			foreach (var c in channels) {
				if (c.StreamId != null) {
					throw new Exception(string.Format("Data channel ({0}) is already associated with another data stream.", c.Label));
				}
				AttachToChannel(c);
			}

			// Channels are stored only after the whole array has passed the binding check.
			_Channels.AddMany(channels);
		}

		/// <summary>
		/// After the base handles the bundle change, the SCTP transport, if present, is told to
		/// switch to its alternative internal transport.
		/// </summary>
		protected internal override void ProcessBundledStateChanged(bool bundled) {
			base.ProcessBundledStateChanged(bundled);

			var sctp = SctpTransport;
			if (sctp != null) {
				sctp.SwitchToAlternativeInternalTransport();
			}
		}

		/// <summary>
		/// Closes the data stream.
		/// </summary>
		internal override void Close() {
			// Base close runs first; nulling ReliableDataTransport then goes through its setter,
			// which unsubscribes RaiseNewDataChannel.
			base.Close();

			SctpTransport = null;
			ReliableDataTransport = null;
		}

		/// <summary>
		/// Wraps a channel opened through the reliable transport, sharing this stream's StateLock
		/// so both guard state with one lock.
		/// </summary>
		private void RaiseNewDataChannel(VALMEBEX.IceLink.Reliable.Channel innerChannel) {
			var channel = new DataChannel(innerChannel, StateLock);

			// Adding, binding and copying ConnectionId and GetRemoteConnectionInfo happen under
			// the lock so concurrent setters of those values cannot miss this channel.
			lock (StateLock) {
				_Channels.Add(channel);
				
				AttachToChannel(channel);

				channel.ConnectionId = this.ConnectionId;
				channel.GetRemoteConnectionInfo = this.GetRemoteConnectionInfo;
			}

			// The handler is copied into a local and invoked outside the lock, so a subscriber
			// that calls back into the stream does not run while the lock is held, and a
			// concurrent unsubscribe cannot null it between check and call.
			Action1<DataChannel> handler;
			if (channel.Label.StartsWith(_InternalChannelLabelPrefix)) {
				handler = OnInternalChannel;
			}
			else {
				handler = OnChannel;
			}

			if (handler != null) {
				handler(channel);
			}
		}

		internal event Action1<DataChannel> OnChannel;
		internal event Action1<DataChannel> OnInternalChannel;

		/// <summary>
		/// Builds a new array on every read, excluding channels marked IsInternal, so callers may
		/// modify the result freely.
		/// </summary>
		public override DataChannel[] Channels {
			get {
				var allChannels = _Channels.Values;
				List<DataChannel> userChannels = new List<DataChannel>();

				foreach (var chan in allChannels) {
					if (chan.IsInternal == false) {
						userChannels.Add(chan);
					}
				}

				return userChannels.ToArray();
			}
		}

		/// <summary>
		/// The set of <see cref="VALMEBEX.IceLink.DataChannel"/> instances this object contains with no filters.
		/// </summary>
		internal override DataChannel[] AllChannels {
			get { return _Channels.Values; }
		}

		/// <summary>
		/// Binds a locally created channel; unlike RaiseNewDataChannel it assigns StateLock here,
		/// takes no lock and does not copy GetRemoteConnectionInfo. AttachToChannel leaves an
		/// already bound channel's StreamId and handlers as they were.
		/// </summary>
		internal void AddChannel(DataChannel channel) {
			AttachToChannel(channel);

			channel.ConnectionId = this.ConnectionId;
			channel.StateLock = this.StateLock;
			_Channels.Add(channel);
		}

		#region Sdp

		internal override MediaDescriptionManagerBase MediaDescriptionManager {
			get {
				return _DataStreamMediaDescriptionManager;
			}
		}

		/// <summary>
		/// Adds nothing to the base behaviour.
		/// </summary>
		protected internal override void ProcessCachedSettings() {
			base.ProcessCachedSettings();
		}

		/// <summary>
		/// Creates an SDP media description.
		/// </summary>
		/// <param name="supportSdes">If set to <c>true</c> the SDES encryption scheme is supported.</param>
		internal override VALMEBEX.IceLink.Sdp.MediaDescription CreateSdpMediaDescription(VALMEBEX.IceLink.Sdp.Message sdpMessage, bool supportSdes, bool isOffer, bool isRenegotiation, BundlePolicy bundlePolicy) {
			// Snapshots the current port and message size as requirements; PopulateProperties adds
			// the base stream properties before the manager builds the description.
			var requirements = new DataStreamMediaDescriptionRequirements() { SctpPort = this.SctpPort, MaxMessageSize = this.MaxMessageSize };
			PopulateProperties(requirements);
			return _DataStreamMediaDescriptionManager.CreateSdpMediaDescription(requirements, sdpMessage, isOffer, isRenegotiation);
		}

		/// <summary>
		/// Processes an SDP media description.
		/// </summary>
		internal override Error ProcessSdpMediaDescription(VALMEBEX.IceLink.Sdp.Message sdpMessage, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, int index, bool isLocalDescription, bool isOffer, bool isRenegotiation) {		
			// The same requirements snapshot is used so the manager can compare the remote
			// description against local limits.
			var requirements = new DataStreamMediaDescriptionRequirements() { SctpPort = this.SctpPort, MaxMessageSize = this.MaxMessageSize };
			PopulateProperties(requirements);
			var error = _DataStreamMediaDescriptionManager.ProcessSdpMediaDescription(requirements, sdpMessage, index, isLocalDescription, isRenegotiation, isOffer);
			
			if (error == null) {
				// Neither of these should error out, since they've been managed
				// in Stream.
				this.SctpPort = _DataStreamMediaDescriptionManager.SctpPort;

				var mms = _DataStreamMediaDescriptionManager.MaxMessageSize;
				var sctp = this.SctpTransport;

				// Only Unset or a positive size is forwarded; for example a negotiated 65536 is
				// passed to the transport, while 0 leaves the transport's size as it was.
				if (mms == Sctp.Transport.Unset || mms > 0) {
				    if (sctp != null) {
				        sctp.MaxMessageSize = mms; 
				    }
				}
					
				// UpdateProperties runs only on success; an error from the manager is returned as
				// is and no stream state is updated.
				UpdateProperties(isRenegotiation, isOffer, isLocalDescription);
				return null;
			} else {
				return error;
			}
		}

		#endregion

		/// <summary>
		/// Reading falls back to 5000 when no SCTP transport is set, but writing then throws, so a
		/// read can succeed where a matching write fails.
		/// </summary>
		public int SctpPort {
			get {
				if (SctpTransport != null) {
					return SctpTransport.Port;
				}
				else {
					return 5000;
				}
			}
			set {
				if (SctpTransport != null) {
					SctpTransport.Port = value;
				}
				else {
					throw new Exception(string.Format("Attempting to set SCTP port, but the SCTP Transport for Data Stream {0} is not set.", this.Id));
				}
			}
		}

		/// <summary>
		/// Builds a stats snapshot: per-channel stats for user channels, the four atomic counters,
		/// a UTC timestamp, and transport stats only when CoreTransportRtp is set.
		/// </summary>
		internal DataStreamStats GetStats() {
			var dataChannelStats = new List<DataChannelStats>();

			foreach (var chan in this.Channels) {
				if (chan.IsInternal == false) {
					dataChannelStats.Add(chan.GetStats());
				}
			}

			var dataStreamStats = new DataStreamStats() { 
				Id = this.Id,
				Timestamp = DateTime.UtcNow,
				Type = this.Type,
				Channels = dataChannelStats.ToArray(),
				MessagesSent = this.MessagesSent,
				MessagesReceived = this.MessagesReceived,
				BytesSent = this.BytesSent,
				BytesReceived = this.BytesReceived
			};

			var transport = CoreTransportRtp;
			if (transport != null) {
				dataStreamStats.Transport = transport.GetStats();
			}

			return dataStreamStats;
		}
	}
	/// <summary>
	/// Shared base for data streams: fixes direction to SendReceive, counts traffic reported by
	/// channels, and keeps each channel's StreamId, lock, connection id and state in step with the
	/// stream.
	/// </summary>
	public abstract class DataStreamBase<TDataChannel> : Stream, IDataStream<TDataChannel> where TDataChannel : DataChannelBase<TDataChannel> {

		private Function1<string, object> _GetRemoteConnectionInfo;
		public abstract TDataChannel[] Channels { get; }
		/// <summary>
		/// The set of <typeparamref name="TDataChannel"/> instances this stream contains with no filters.
		/// </summary>
		internal abstract TDataChannel[] AllChannels { get; }
		internal Function1<string, object> GetRemoteConnectionInfo {
			get {
				return _GetRemoteConnectionInfo;
			}
			set {
				lock (StateLock) {
					// Channels are updated only when the value actually changes, and every channel
					// in AllChannels, internal ones included, receives it under StateLock.
					if (_GetRemoteConnectionInfo != value) {
						_GetRemoteConnectionInfo = value;
						foreach (var chan in this.AllChannels) {
							chan.GetRemoteConnectionInfo = value;
						}
					}
				}
			}
		}

		public override string Label {
			get {
				return "Data Stream";
			}
		}

		/// <summary>
		/// Only SetCanonicalName writes this field; nothing in the stream derives it.
		/// </summary>
		private string _ObsoleteCanonicalName;

		[Obsolete("Will be removed in a future release.")]
		public string CanonicalName {
			get { return _ObsoleteCanonicalName; }
		}

		internal void SetCanonicalName(string canonicalName) {
			_ObsoleteCanonicalName = canonicalName;
		}

		public override StreamDirection Direction {
			get { return StreamDirection.SendReceive; }
		}

		/// <summary>
		/// Local direction is fixed; assigning SendReceive is a no-op and any other value throws.
		/// </summary>
		public override StreamDirection LocalDirection {
			get {
				return StreamDirection.SendReceive;
			}
			set {
				if (value != StreamDirection.SendReceive) {
					throw new Exception("Local direction other than SendReceive for DataStreams is not currently supported.");
				}
			}
		}

		public override StreamDirection RemoteDirection {
			get {
				return StreamDirection.SendReceive;
			}
			// Remote direction follows the same rule: only SendReceive is accepted, and it is
			// never stored.
			internal set {
				if (value != StreamDirection.SendReceive) {
					throw new Exception("Remote direction other than SendReceive for DataStreams is not currently supported.");
				}
			}
		}

		internal override StreamDirection DirectionCapabilities {
			get {
				return StreamDirection.SendReceive;
			}
		}

		/// <summary>
		/// Always returns an error rather than throwing, whatever direction is requested.
		/// </summary>
		public override Error ChangeDirection(StreamDirection newDirection) { 
			return new Error(ErrorCode.DataStreamDirectionCannotBeChanged, new Exception("Changes to Stream Direction of Data Streams are not permitted."));
		}

		/// <summary>
		/// Counters are AtomicLong so channel events on other threads can update them without
		/// taking StateLock.
		/// </summary>
		private AtomicLong _MessagesSent = new AtomicLong();
		public long MessagesSent {
			get { return _MessagesSent.Value; }
		}

		private AtomicLong _MessagesReceived = new AtomicLong();
		public long MessagesReceived {
			get { return _MessagesReceived.Value; }
		}

		private AtomicLong _BytesSent = new AtomicLong();
		public long BytesSent {
			get { return _BytesSent.Value; }
		}

		private AtomicLong _BytesReceived = new AtomicLong();
		public long BytesReceived {
			get { return _BytesReceived.Value; }
		}

		/// <summary>
		/// Each sent message counts once and adds its length; for example two sends of 100 and 50
		/// bytes give 2 messages and 150 bytes.
		/// </summary>
		protected void RegisterDataSent(int dataLength) {
			_MessagesSent.Increment();
			_BytesSent.Add(dataLength);
		}

		protected void RegisterDataReceived(int dataLength) {
			_MessagesReceived.Increment();
			_BytesReceived.Add(dataLength);
		}

		/// <summary>
		/// When the stream's lock changes, every channel gets the new lock and the current
		/// connection id again; AttachToChannel leaves channels that are already bound untouched.
		/// </summary>
		protected override void ProcessStateLockChange() {
			base.ProcessStateLockChange();

			var channels = AllChannels;
			if (channels != null) {
				foreach (var channel in channels) {
					AttachToChannel(channel);

					channel.ConnectionId = this.ConnectionId;
					channel.StateLock = this.StateLock;
				}
			}
		}

		/// <summary>
		/// Binds only an unbound channel; removing each handler before adding it keeps a single
		/// subscription even if the handler was already present.
		/// </summary>
		protected void AttachToChannel(TDataChannel channel) {
			if (channel.StreamId == null) {
				channel.StreamId = Id;
				channel.OnDataSent -= RegisterDataSent;
				channel.OnDataSent += RegisterDataSent;
				channel.OnDataReceived -= RegisterDataReceived;
				channel.OnDataReceived += RegisterDataReceived;
			}
		}

		/// <summary>
		/// Only Closing, Closed and Failed are pushed down to channels; any other stream state
		/// leaves channel states unchanged.
		/// </summary>
		protected override void ProcessStateChange() {
			base.ProcessStateChange();

			var channels = AllChannels;
			if (channels != null) {
				foreach (var channel in channels) {
					if (State == StreamState.Closing) {
						channel.SetState(DataChannelState.Closing);
					}
					else if (State == StreamState.Closed) {
						channel.SetState(DataChannelState.Closed);
					}
					else if (State == StreamState.Failed) {
						channel.SetState(DataChannelState.Failed);
					}
				}
			}
		}

		/// <summary>
		/// Every data stream is registered with the base as StreamType.Application.
		/// </summary>
		public DataStreamBase() : base(StreamType.Application) {
		}

		/// <summary>
		/// Unlike Channels, the info lists every channel from AllChannels, internal ones included.
		/// </summary>
		public DataStreamInfo Info {
			get {
				var channelInfo = new List<DataChannelInfo>();
				foreach (var chan in AllChannels) {
					channelInfo.Add(chan.Info);
				}

				return new DataStreamInfo() {
					Id = this.Id,
					Tag = this.Tag,
					Channels = channelInfo.ToArray()
				};
			}
		}
	}
}
namespace VALMEBEX.IceLink {
	/// <summary>
	/// Holds the local DTLS role, a preferred role used when both sides are Auto, and the
	/// certificate fingerprints.
	/// </summary>
	public class DtlsParameters {
		public DtlsRole Role { get; set; }
		public DtlsRole PreferredRole { get; set; }
		/// <summary>
		/// Reading returns the first fingerprint or the default when there is none; writing
		/// replaces the whole array with a single entry, and null clears it.
		/// </summary>
		public DtlsFingerprint Fingerprint { get { return Utility.FirstOrDefault<DtlsFingerprint>(Fingerprints); } set { Fingerprints = (value == null) ? null : new DtlsFingerprint[] { value }; } }
		public DtlsFingerprint[] Fingerprints { get; set; }
		/// <summary>
		/// With no preferred role given, the preferred role is the role itself.
		/// </summary>
		public DtlsParameters(DtlsRole role, DtlsFingerprint[] fingerprints) : this(role, fingerprints, role) { }
		public DtlsParameters(DtlsRole role, DtlsFingerprint[] fingerprints, DtlsRole preferredRole) {
			Role = role;
			PreferredRole = preferredRole;
			Fingerprints = fingerprints;
		}
		/// <summary>
		/// Resolves an Auto local role against the remote one and returns the remote role, where
		/// Auto is swapped for the opposite of a fixed local role. Examples: local Auto with remote
		/// Client becomes Server; local Client with remote Auto returns Server; local Auto with
		/// remote Auto takes PreferredRole, or Client otherwise, and returns Auto unchanged.
		/// </summary>
		internal DtlsRole Negotiate(DtlsRole remoteRole) {
			if (Role == DtlsRole.Auto) {
				if (remoteRole == DtlsRole.Client) {
					Role = DtlsRole.Server;
				}
				else if (remoteRole == DtlsRole.Server) {
					Role = DtlsRole.Client;
				}
				else if (PreferredRole == DtlsRole.Server) {
					Role = DtlsRole.Server;
				}
				else {
					Role = DtlsRole.Client;
				}
			}
			else if (Role == DtlsRole.Client) {
				// A fixed local role that matches the remote role, such as both Client, is
				// returned without change or error.
				if (remoteRole == DtlsRole.Auto) {
					remoteRole = DtlsRole.Server;
				}
			}
			else if (Role == DtlsRole.Server) {
				if (remoteRole == DtlsRole.Auto) {
					remoteRole = DtlsRole.Client;
				}
			}
			return remoteRole;
		}
	}
}
namespace VALMEBEX.IceLink {
	/// <summary>
	/// Audio source that emits a sine tone as PCM frames, paced by an AudioClock.
	/// </summary>
	public class FakeAudioSource : AudioSource {

		/// <summary>
		/// One pool tracer is shared by all instances for the per-frame buffers.
		/// </summary>
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(FakeAudioSource));
		private AudioClock _Clock;
		/// <summary>
		/// Sample index carried across frames so the sine wave continues without a phase jump
		/// between frames.
		/// </summary>
		private long _SignalCounter;

		public float Frequency { get; private set; }
		public int Amplitude { get; private set; }
		public int Latency { get; private set; }

		public override string Label {
			get {
				return "Fake Audio Source";
			}
		}

		/// <summary>
		/// The defaults chain to 440 Hz, amplitude 16384 and latency 100.
		/// </summary>
		public FakeAudioSource(AudioConfig config) : this(config, 440) {

		}

		public FakeAudioSource(AudioConfig config, float frequency) : this(config, frequency, 16384) {

		}

		public FakeAudioSource(AudioConfig config, float frequency, int amplitude) : this(config, frequency, amplitude, 100) {

		}

		public FakeAudioSource(AudioConfig config, float frequency, int amplitude, int latency) : base(new Pcm.Format(config)) {
			Frequency = frequency;
			Amplitude = amplitude;
			Latency = latency;
			OutputSynchronizable = true;
			DisableTimestampReset = true;
		}

		#region AudioSource Implementation

		/// <summary>
		/// Each start resets the sample index and creates a new clock that calls RaiseData; any
		/// exception rejects the returned future instead of escaping.
		/// </summary>
		protected override Future<object> DoStart() {
			var future = new Promise<object>();
			try {
				_SignalCounter = 0;
				_Clock = new AudioClock(Config.ClockRate, Config.ChannelCount, RaiseData);
				_Clock.Start();
				future.Resolve(null);
			}
			catch (Exception ex) {
				future.Reject(ex);
			}
			return future;
		}

		/// <summary>
		/// Stops the clock created by DoStart; exceptions reject the future.
		/// </summary>
		protected override Future<object> DoStop() {
			var future = new Promise<object>();
			try {
				_Clock.Stop();
				future.Resolve(null);
			}
			catch (Exception ex) {
				future.Reject(ex);
			}
			return future;
		}

		#endregion

		/// <summary>
		/// Each buffer taken from the pool is freed in finally, even when filling or raising fails;
		/// failures are logged rather than rethrown so the clock keeps running.
		/// </summary>
		private void RaiseData(int frameSize, int frameDuration) {
			var dataBuffer = _DataBufferPool.Take(frameSize, true);

			try {
				FillDataBuffer(frameDuration, dataBuffer);
				var frame = new AudioFrame(frameDuration, new AudioBuffer(dataBuffer, OutputFormat));
				RaiseFrame(frame);
			}
			catch (Exception ex) {
				Log.Error("Could not raise frame.", ex);
			}
			finally {
				dataBuffer.Free();
			}
		}

		private void FillDataBuffer(int frameDuration, DataBuffer dataBuffer) {
			// Example: at 48000 Hz and a 20 ms frame, samplesPerFrame is 960, and for 440 Hz the
			// phase step is 2π·440/48000, about 0.0576 radians per sample.
			var samplesPerFrame = (int)(((double)OutputFormat.ClockRate * (double)frameDuration) / 1000);
			var angularFrequency = (2 * MathAssistant.Pi * (double)Frequency) / OutputFormat.ClockRate;
			var sampleCount = 0;
			for (int i = 0; i < samplesPerFrame; i++) {
				var sample = (short)(Amplitude * MathAssistant.Sin(angularFrequency * _SignalCounter));
				_SignalCounter++;
				// The index returns to zero instead of overflowing once it reaches long.MaxValue.
				if (_SignalCounter >= long.MaxValue) {
					_SignalCounter = 0;
				}
				// Each sample is written once per channel as interleaved 16-bit values, so 960
				// stereo samples fill 3840 bytes.
				for (int j = 0; j < OutputFormat.ChannelCount; j++) {
					dataBuffer.Write16(sample, sampleCount);
					sampleCount += 2;
				}
			}
		}
	}
}
namespace VALMEBEX.IceLink {
	/// <summary>
	/// Video source that emits solid-color frames whose hue cycles over time, paced by a
	/// ManagedTimer.
	/// </summary>
	public class FakeVideoSource : CameraSourceBase {

		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(FakeVideoSource));
		private ManagedTimer _Timer;

		/// <summary>
		/// HSB color state; only the hue changes between frames.
		/// </summary>
		private double _Hue;
		private double _Saturation;
		private double _Brightness;

		public override string Label {
			get {
				return "Fake Video Source";
			}
		}

		public FakeVideoSource(VideoConfig config) : this(config, VideoFormat.Bgr) {

		}

		public FakeVideoSource(VideoConfig config, VideoFormat format) : base(format, config) {

		}

		#region VideoSource Implementation

		/// <summary>
		/// Each start resets the color to hue 0 at full saturation and brightness and adopts
		/// TargetConfig; the timer interval truncates 1000 divided by the frame rate, so 30 fps
		/// gives 33 ms.
		/// </summary>
		protected override Future<object> DoStart() {
			var future = new Promise<object>();
			try {
				_Hue = 0;
				_Saturation = 1;
				_Brightness = 1;
				Config = TargetConfig;
				_Timer = new ManagedTimer((int)(1000d / Config.FrameRate), RaiseData);
				_Timer.Start();
				future.Resolve(null);
			}
			catch (Exception ex) {
				future.Reject(ex);
			}
			return future;
		}
		
		/// <summary>
		/// Returns the timer's own stop future.
		/// </summary>
		protected override Future<object> DoStop() {
			return _Timer.StopAsync();
		}

		#endregion

		private void RaiseData() {
			// Config and OutputFormat are read once so the whole frame uses one size and format
			// even if they change meanwhile.
			var captureConfig = Config;
			var captureFormat = OutputFormat;
			var dataBufferLength = VideoBuffer.GetMinimumBufferLength(captureConfig.Width, captureConfig.Height, captureFormat.Name);
			var dataBuffer = _DataBufferPool.Take(dataBufferLength);

			try {
				var color = Color.FromHsb(_Hue, _Saturation, _Brightness);

				// Hue advances 0.005 per frame and wraps at 1, so one full cycle takes 200 frames,
				// about 6.6 seconds at a 33 ms interval.
				_Hue += 0.005;

				if (_Hue >= 1f) {
					_Hue = 0f;
				}

				var buffer = VideoBuffer.CreateCustom(captureConfig.Width, captureConfig.Height, color.R, color.G, color.B, captureFormat.Name, dataBuffer);
				var frame = new VideoFrame(buffer);
				RaiseFrame(frame);
			}
			catch (Exception ex) {
				Log.Error("Could not raise frame.", ex);
			}
			finally {
				// The pooled buffer is freed after RaiseFrame returns, and also on failure.
				dataBuffer.Free();
			}
		}
	}
}
namespace VALMEBEX.IceLink {
	public class FecProtectionParameters {
		public int Rate { get; set; }
		public bool UseUepProtection { get; set; }
		public int MaxFrames { get; set; }
		public FecMaskType MaskType { get; set; }

		/// <summary>
		/// Defaults: rate 15, UEP off, one frame, random mask type.
		/// </summary>
		public FecProtectionParameters() {
			Rate = 15;
			UseUepProtection = false;
			MaxFrames = 1;
			MaskType = FecMaskType.Random;
		}
	}
}
namespace VALMEBEX.IceLink {
	/// <summary>
	/// Immutable pair of a feedback type and its parameter, fixed at construction.
	/// </summary>
	public class Feedback {
		private string _Type;
		private string _Parameter;

		public string Type {
			get { return _Type; }
		}
		public string Parameter {
			get { return _Parameter; }
		}

		public Feedback(string type, string parameter) {
			_Type = type;
			_Parameter = parameter;
		}
	}
}
namespace VALMEBEX.IceLink {
	/// <summary>
	/// Adds an 8-byte payload header after the fixed header: sender SSRC at FixedHeaderLength,
	/// media SSRC four bytes later, then the feedback control information.
	/// </summary>
	public abstract class FeedbackControlFrame : MediaControlFrame {
		public static int FixedPayloadHeaderLength {
			get {
				return 8;
			}
		}

		/// <summary>
		/// Stored in the low five bits of the first header byte through Byte1Last5Bits, so only
		/// values 0 to 31 fit.
		/// </summary>
		public int FeedbackMessageType {
			get {
				return Byte1Last5Bits;
			}
			set {
				Byte1Last5Bits = value;
			}
		}

		public long PacketSenderSynchronizationSource {
			get {
				return DataBuffer.Read32((FixedHeaderLength));
			}
			set {
				DataBuffer.Write32(value, (FixedHeaderLength));
			}
		}

		public long MediaSourceSynchronizationSource {
			get {
				return DataBuffer.Read32(FixedHeaderLength + 4);
			}
			set {
				DataBuffer.Write32(value, FixedHeaderLength + 4);
			}
		}

		public int FeedbackControlInformationOffset {
			get {
				return FixedHeaderLength + FixedPayloadHeaderLength;
			}
		}

		public DataBuffer FeedbackControlInformation {
			get {
				// Its length is the payload length minus the 8-byte payload header, taken from the
				// frame's own DataBuffer.
				return DataBuffer.Subset(FeedbackControlInformationOffset, Payload.Length - FixedPayloadHeaderLength);
			}
			private set {
				// Writes the given bytes at the FCI offset; the buffer must already be large
				// enough, as the constructor that calls this ensures.
				DataBuffer.Write(value, FeedbackControlInformationOffset);
			}
		}

		/// <summary>
		/// Builds a frame with an empty FCI, so the payload length is exactly the 8-byte payload
		/// header.
		/// </summary>
		public FeedbackControlFrame(int feedbackMessageType, int payloadType) : this(feedbackMessageType, payloadType, DataBuffer.Allocate(FixedHeaderLength + FixedPayloadHeaderLength)) {
			PayloadLengthWithPadding = FixedPayloadHeaderLength;
		}

		public FeedbackControlFrame(int feedbackMessageType, int payloadType, DataBuffer buffer) : base(buffer) {
			// A buffer too short to hold both headers is rejected before any field is written.
			if (buffer.Length < FixedHeaderLength + FixedPayloadHeaderLength)
				throw new Exception("DataBuffer must be at least " + (FixedHeaderLength + FixedPayloadHeaderLength) + " bytes.");

			FeedbackMessageType = feedbackMessageType;
			PayloadType = payloadType;
		}

		public FeedbackControlFrame(int feedbackMessageType, int payloadType, long senderSynchronizationSource, long mediaSynchronizationSource)
		: this(feedbackMessageType, payloadType, DataBuffer.Allocate(FixedHeaderLength + FixedPayloadHeaderLength)) {
			PacketSenderSynchronizationSource = senderSynchronizationSource;
			MediaSourceSynchronizationSource = mediaSynchronizationSource;
			PayloadLengthWithPadding = FixedPayloadHeaderLength;
		}

		public FeedbackControlFrame(int feedbackMessageType, int payloadType, long senderSynchronizationSource, long mediaSynchronizationSource, DataBuffer feedbackControlInformation)
		: this(feedbackMessageType, payloadType, DataBuffer.Allocate(FixedHeaderLength + FixedPayloadHeaderLength + feedbackControlInformation.Length)) {
			PacketSenderSynchronizationSource = senderSynchronizationSource;
			MediaSourceSynchronizationSource = mediaSynchronizationSource;
			FeedbackControlInformation = feedbackControlInformation;
			PayloadLengthWithPadding = FixedPayloadHeaderLength + feedbackControlInformation.Length;
		}
	}
}
namespace VALMEBEX.IceLink {
	/// <summary>
	/// An 8-byte FIR entry: SSRC in bytes 0 to 3 and a one-byte sequence number at offset 4; the
	/// remaining bytes are not touched.
	/// </summary>
	public class FirEntry : ControlFrameEntry {
		public static int FixedPayloadLength {
			get {
				return 8;
			}
		}

		public DataBuffer DataBuffer { get; set; }

		public override long SynchronizationSource {
			get {
				return DataBuffer.Read32(0);
			}
			set {
				DataBuffer.Write32(value, 0);
			}
		}

		public int SequenceNumber {
			get {
				return DataBuffer.Read8(4);
			}
			set {
				// Keeps only the low byte, so 257 is stored as 1.
				DataBuffer.Write8(value % 256, 4);
			}
		}

		public FirEntry(DataBuffer dataBuffer) {
			if (dataBuffer == null) throw new Exception("Data buffer for FIR entry cannot be null.");
			if (dataBuffer.Length < FixedPayloadLength) throw new Exception("Data buffer for FIR entry must be at least " + FixedPayloadLength + " bytes.");
			DataBuffer = dataBuffer;
		}

		public FirEntry(int sequenceNumber) : this(DataBuffer.Allocate(FixedPayloadLength)) {
			SequenceNumber = sequenceNumber;
		}

		/// <summary>
		/// Returns the signed distance between two one-byte sequence numbers; without wraparound it
		/// is plain subtraction, for example 10 after 5 gives 5. At exactly ±128 no correction
		/// applies: 128 after 0 gives 128, and 0 after 128 gives -128.
		/// </summary>
		public static int GetSequenceNumberDelta(int sequenceNumber, int lastSequenceNumber) {

			// Calculate the difference in case the sequence number wraps
			// around.
			int delta = sequenceNumber - lastSequenceNumber;

			// For example, if last is 255 and current is 0, the difference
			// is 0 - 255 = -255...but it is actually +1.
			if (delta < -128) {
				// 255, 0 has a difference of -255
				delta = delta + 256;
			}

			// For example, if last is 0 and current is 255, the difference
			// is 255 - 0 = 255...but it is actually -1.
			else if (delta > 128) {
				delta = delta - 256;
			}

			// Return the result.
			return delta;
		}
	}
}
namespace VALMEBEX.IceLink {
	/// <summary>
	/// FIR feedback frame holding a list of FirEntry views over its FCI area.
	/// </summary>
	public class FirControlFrame : PayloadSpecificControlFrame {

		private FirEntry[] _Entries;

		/// <summary>
		/// Feedback message type written into every FIR frame this class builds.
		/// </summary>
		public static int RegisteredFeedbackMessageType {
			get {
				return 4;
			}
		}

		public FirEntry Entry {
			get {
				return Utility.FirstOrDefault<FirEntry>(Entries);
			}
			set {
				Entries = (value == null) ? null : new FirEntry[] { value };
			}
		}

		/// <summary>
		/// Never yields null: a null assignment becomes an empty array, and an unset field reads as
		/// a new empty array.
		/// </summary>
		public FirEntry[] Entries {
			get {
				return _Entries ?? new FirEntry[0];
			}
			set {
				if (value == null) {
					value = new FirEntry[0];
				}
				_Entries = value;
			}
		}

		public FirControlFrame(DataBuffer buffer) : base(RegisteredFeedbackMessageType, buffer) {
			// Integer division drops any partial entry; for example a 20-byte FCI gives 2 entries
			// and the last 4 bytes are ignored.
			var payloadEntryCount = (FeedbackControlInformation.Length / FirEntry.FixedPayloadLength);
			Entries = new FirEntry[payloadEntryCount];

			// Entries are parsed from just after both headers, each wrapping an 8-byte subset of
			// the given buffer.
			var currentOffset = FixedHeaderLength + FixedPayloadHeaderLength;
			for (int i = 0; i < payloadEntryCount; i++) {
				Entries[i] = new FirEntry(buffer.Subset(currentOffset, FirEntry.FixedPayloadLength));
				currentOffset += FirEntry.FixedPayloadLength;
			}
		}

		public FirControlFrame(int sequenceNumber) : this(new FirEntry(sequenceNumber)) {
		}

		public FirControlFrame(FirEntry entry) : this((entry == null) ? null : new FirEntry[] { entry }) {
		}

		/// <summary>
		/// Allocates both headers plus 8 bytes per entry, then copies each entry's bytes into the
		/// FCI area and replaces it with an entry viewing the frame's own buffer; entry 0 lands at
		/// FCI offset 0, entry 1 at 8.
		/// </summary>
		public FirControlFrame(FirEntry[] entries) : base(RegisteredFeedbackMessageType, DataBuffer.Allocate(FixedHeaderLength + FixedPayloadHeaderLength + (entries.Length * FirEntry.FixedPayloadLength))) {
			Entries = new FirEntry[entries.Length];

			int offset = 0;
			int length = 0;
			for (int j = 0; j < entries.Length; j++) {
				length = entries[j].DataBuffer.Length;
				Entries[j] = new FirEntry(this.FeedbackControlInformation.Subset(offset, length));
				Entries[j].DataBuffer.Write(entries[j].DataBuffer, 0);
				offset += length;
			}
		}
	}
}
namespace VALMEBEX.IceLink {
	/// <summary>
	/// A 4-byte generic NACK block: 16-bit packet id at offset 0 and 16-bit bitmask of lost packets
	/// at offset 2.
	/// </summary>
	public class GenericNack {
		public static int FixedPayloadLength {
			get {
				return 4;
			}
		}

		public DataBuffer DataBuffer { get; private set; }

		public int PacketId {
			get {
				return DataBuffer.Read16(0);
			}
			set {
				DataBuffer.Write16(value, 0);
			}
		}

		public int BitmaskOfLostPackets {
			get {
				return DataBuffer.Read16(2);
			}
			set {
				DataBuffer.Write16(value, 2);
			}
		}

		/// <summary>
		/// Bits 1 to 8 map to byte 3 at indexes 7 down to 0, and bits 9 to 16 map to byte 2 at
		/// indexes 7 down to 0; each overlaps BitmaskOfLostPackets.
		/// </summary>
		private bool LostPacketIdPlus1 {
			get {
				return DataBuffer.Read1(3, 7);
			}
			set {
				DataBuffer.Write1(value, 3, 7);
			}
		}

		private bool LostPacketIdPlus2 {
			get {
				return DataBuffer.Read1(3, 6);
			}
			set {
				DataBuffer.Write1(value, 3, 6);
			}
		}

		private bool LostPacketIdPlus3 {
			get {
				return DataBuffer.Read1(3, 5);
			}
			set {
				DataBuffer.Write1(value, 3, 5);
			}
		}

		private bool LostPacketIdPlus4 {
			get {
				return DataBuffer.Read1(3, 4);
			}
			set {
				DataBuffer.Write1(value, 3, 4);
			}
		}

		private bool LostPacketIdPlus5 {
			get {
				return DataBuffer.Read1(3, 3);
			}
			set {
				DataBuffer.Write1(value, 3, 3);
			}
		}

		private bool LostPacketIdPlus6 {
			get {
				return DataBuffer.Read1(3, 2);
			}
			set {
				DataBuffer.Write1(value, 3, 2);
			}
		}

		private bool LostPacketIdPlus7 {
			get {
				return DataBuffer.Read1(3, 1);
			}
			set {
				DataBuffer.Write1(value, 3, 1);
			}
		}

		private bool LostPacketIdPlus8 {
			get {
				return DataBuffer.Read1(3, 0);
			}
			set {
				DataBuffer.Write1(value, 3, 0);
			}
		}

		private bool LostPacketIdPlus9 {
			get {
				return DataBuffer.Read1(2, 7);
			}
			set {
				DataBuffer.Write1(value, 2, 7);
			}
		}

		private bool LostPacketIdPlus10 {
			get {
				return DataBuffer.Read1(2, 6);
			}
			set {
				DataBuffer.Write1(value, 2, 6);
			}
		}

		private bool LostPacketIdPlus11 {
			get {
				return DataBuffer.Read1(2, 5);
			}
			set {
				DataBuffer.Write1(value, 2, 5);
			}
		}

		private bool LostPacketIdPlus12 {
			get {
				return DataBuffer.Read1(2, 4);
			}
			set {
				DataBuffer.Write1(value, 2, 4);
			}
		}

		private bool LostPacketIdPlus13 {
			get {
				return DataBuffer.Read1(2, 3);
			}
			set {
				DataBuffer.Write1(value, 2, 3);
			}
		}

		private bool LostPacketIdPlus14 {
			get {
				return DataBuffer.Read1(2, 2);
			}
			set {
				DataBuffer.Write1(value, 2, 2);
			}
		}

		private bool LostPacketIdPlus15 {
			get {
				return DataBuffer.Read1(2, 1);
			}
			set {
				DataBuffer.Write1(value, 2, 1);
			}
		}

		private bool LostPacketIdPlus16 {
			get {
				return DataBuffer.Read1(2, 0);
			}
			set {
				DataBuffer.Write1(value, 2, 0);
			}
		}

		/// <summary>
		/// Always 16, the count of bits the bitmask holds.
		/// </summary>
		public int LostPacketIdPlusLength {
			get {
				return 16;
			}
		}

		/// <summary>
		/// Reads the flag for the packet at PacketId plus value; for example 9 reads byte 2 at
		/// index 7, and anything outside 1 to 16 throws.
		/// </summary>
		public bool GetLostPacketIdPlus(int value) {
			switch (value) {
				case 1: return LostPacketIdPlus1;
				case 2: return LostPacketIdPlus2;
				case 3: return LostPacketIdPlus3;
				case 4: return LostPacketIdPlus4;
				case 5: return LostPacketIdPlus5;
				case 6: return LostPacketIdPlus6;
				case 7: return LostPacketIdPlus7;
				case 8: return LostPacketIdPlus8;
				case 9: return LostPacketIdPlus9;
				case 10: return LostPacketIdPlus10;
				case 11: return LostPacketIdPlus11;
				case 12: return LostPacketIdPlus12;
				case 13: return LostPacketIdPlus13;
				case 14: return LostPacketIdPlus14;
				case 15: return LostPacketIdPlus15;
				case 16: return LostPacketIdPlus16;
				default:
					throw new Exception("Value must be in the range 1-16.");
			}
		}

		/// <summary>
		/// Writes the same bit that GetLostPacketIdPlus reads, with the same 1 to 16 range.
		/// </summary>
		public void SetLostPacketIdPlus(int value, bool lost) {
			switch (value) {
				case 1: LostPacketIdPlus1 = lost; break;
				case 2: LostPacketIdPlus2 = lost; break;
				case 3: LostPacketIdPlus3 = lost; break;
				case 4: LostPacketIdPlus4 = lost; break;
				case 5: LostPacketIdPlus5 = lost; break;
				case 6: LostPacketIdPlus6 = lost; break;
				case 7: LostPacketIdPlus7 = lost; break;
				case 8: LostPacketIdPlus8 = lost; break;
				case 9: LostPacketIdPlus9 = lost; break;
				case 10: LostPacketIdPlus10 = lost; break;
				case 11: LostPacketIdPlus11 = lost; break;
				case 12: LostPacketIdPlus12 = lost; break;
				case 13: LostPacketIdPlus13 = lost; break;
				case 14: LostPacketIdPlus14 = lost; break;
				case 15: LostPacketIdPlus15 = lost; break;
				case 16: LostPacketIdPlus16 = lost; break;
				default:
					throw new Exception("Value must be in the range 1-16.");
			}
		}

		public GenericNack() : this(DataBuffer.Allocate(FixedPayloadLength)) {
		}

		/// <summary>
		/// A short buffer is resized to 4 bytes rather than rejected, unlike FirEntry, which throws
		/// on a short buffer.
		/// </summary>
		public GenericNack(DataBuffer buffer) {
			if (buffer.Length < FixedPayloadLength) {
				buffer.Resize(FixedPayloadLength);
			}
			DataBuffer = buffer;
		}
	}
}
