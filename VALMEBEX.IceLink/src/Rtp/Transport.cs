using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace VALMEBEX.IceLink.Rtp
{
    /// <summary>
    /// This class represents an RTP transport for a specific stream type.
    /// </summary>
    internal abstract class Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> : MediaTransport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
        where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection>
    {
        private static ILog _log = Log.GetLogger(typeof(Transport<,,,,>));

        private string _LogScope;
        private StreamDirection _Direction = StreamDirection.Inactive;
        private VALMEBEX.IceLink.Transport _RtpTransport;
        private VALMEBEX.IceLink.Transport _RtcpTransport;
        private Listener _Listener; 
        private long _LastReportSentSystemTimestamp = -1;
        private long _LastRembSentSystemTimestamp = -1;
        private Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> _DefaultSender;
        private Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] _Senders = new Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[0];
        private Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] _Receivers = new Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[0];
        private Object _SendersLock = new Object();
        private Object _ReceiversLock = new Object();
        private long _DefaultSynchronizationSource = Utility.GenerateSynchronizationSource();

        private Function0<long> _GetInboundRtpTransportSystemTimestamp = new Function0<long>(ManagedStopwatch.GetTimestamp);
        private Function0<long> _GetInboundRtcpTransportSystemTimestamp = new Function0<long>(ManagedStopwatch.GetTimestamp);
        private Function0<long> _GetOutboundRtcpTransportSystemTimestamp = new Function0<long>(ManagedStopwatch.GetTimestamp);

        private double _RequestedOutboundBitrate = -1;
        private double _RequestedInboundBitrate = -1;
        private int _TestRoundTripTime = -1;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lockObject">The lock object.</param>
        /// <param name="streamType">The stream type.</param>
        /// <param name="simulcastMode">The simulcast mode.</param>
        /// <param name="nackConfig">The NACK configuration.</param>
        /// <param name="redFecConfig">The RED FEC configuration.</param>
        /// <param name="jitterConfig">The jitter configuration.</param>
        /// <param name="disableAutomaticReports">Whether to disable automatic reports.</param>
        /// <param name="hexDump">The hex dump.</param>
        /// <param name="rtpTransport">The RTP transport.</param>
        /// <param name="rtcpTransport">The RTCP transport.</param>
        public Transport(Object lockObject, StreamType streamType, SimulcastMode simulcastMode, NackConfig nackConfig, RedFecConfig redFecConfig, JitterConfig jitterConfig, bool disableAutomaticReports, HexDump hexDump, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport)
            : base(lockObject)
        {
            Type = streamType;
            SimulcastMode = simulcastMode;
            NackConfig = nackConfig;
            RedFecConfig = redFecConfig;
            JitterConfig = jitterConfig;
            DisableAutomaticReports = disableAutomaticReports;
            HexDump = hexDump;
            RtpTransport = rtpTransport;
            RtcpTransport = rtcpTransport;

            _LogScope = String.Format("{0}-{1}", Type.ToString().ToLower(), Id);
        }
		
        //
        // PROPERTIES
        //

        /// <summary>
        /// Gets or sets the stream direction. This value is ignored unless automatic
        /// reports are disabled, in which case it is used exclusively to determine whether to
        /// generate REMB messages, which are RTCP receiver reports that communicate the
        /// listener's bandwidth estimate.
        /// </summary>
        /// <value>The stream direction.</value>
        public StreamDirection Direction
        {
            get { return _Direction; }
            set { _Direction = value; }
        }

        /// <summary>
        /// Gets the stream type.
        /// </summary>
        /// <value>The stream type.</value>
        public StreamType Type { get; private set; }

        /// <summary>
        /// Gets the simulcast mode.
        /// </summary>
        /// <value>The simulcast mode.</value>
        public SimulcastMode SimulcastMode { get; private set; }

        /// <summary>
        /// Gets the jitter configuration.
        /// </summary>
        /// <value>The jitter configuration.</value>
        public JitterConfig JitterConfig { get; private set; }

        /// <summary>
        /// Gets the NACK configuration.
        /// </summary>
        /// <value>The NACK configuration.</value>
        public NackConfig NackConfig { get; private set; }

        /// <summary>
        /// Gets the RED FEC configuration.
        /// </summary>
        /// <value>The RED FEC configuration.</value>
        public RedFecConfig RedFecConfig { get; private set; }

        /// <summary>
        /// Gets whether to enable legacy receivers (i.e. receivers that do not support
        /// jitter buffers and/or control frames).
        /// </summary>
        /// <value>Whether to enable legacy receivers.</value>
        public bool LegacyReceiver
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether to disable automatic RTCP report generation. Automatic report
        /// generation is performed every 5 seconds, whenever packet loss is detected, whenever
        /// <see cref="Start" /> is called and whenever the local receiver bandwidth has
        /// changed. It is recommended that you manually call <see cref="MediaTransport.SendControlFrames" /> in the
        /// RTP session's <see cref="MediaTransport.OnClose" /> event handler to ensure that the remote
        /// endpoint is informed that the stream has been closed.
        /// </summary>
        /// <value>Whether to disable automatic RTCP report generation.</value>
        public bool DisableAutomaticReports
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the internal RTP ICE transport. This value is set automatically when
        /// the RTP session is linked to an RTP ICE session.
        /// </summary>
        /// <value>The internal RTP ICE transport.</value>
        public VALMEBEX.IceLink.Transport RtpTransport
        {
            get { return _RtpTransport; }
            internal set
            {
                lock (_SendersLock)
                {
                    _RtpTransport = value;
                    UpdateSendingPrimaryIceTransport(_RtpTransport);
                }
            }
        }

        /// <summary>
        /// Gets or sets the internal RTCP ICE transport. This value is set automatically when
        /// the RTP session is linked to an RTP ICE session.
        /// </summary>
        /// <value>The internal RTCP ICE transport.</value>
        public VALMEBEX.IceLink.Transport RtcpTransport
        {
            get { return _RtcpTransport; }
            internal set
            {
                lock (_SendersLock)
                {
                    _RtcpTransport = value;
                    UpdateSendingSecondaryIceTransport(_RtcpTransport);
                }
            }
        }

        /// <summary>
        /// Gets or sets the listener. This value is set automatically when the RTP session is
        /// linked to an RTP ICE session.
        /// </summary>
        /// <value>The listener.</value>
        public Listener Listener
        {
            get { return _Listener; }
            set
            {
                if (_Listener != null && _State == MediaTransportState.Started)
                {
                    throw new Exception("Cannot set new Listener when one has already been set and the transport has already been started.");
                }

                _Listener = value;
            }
        }

        /// <summary>
        /// Gets the local SRTP/SRTCP protection parameters. This value is set automatically
        /// when the RTP session is linked to an RTP ICE session.
        /// </summary>
        /// <value>The local SRTP/SRTCP protection parameters.</value>
        public Srtp.ProtectionParameters LocalProtectionParameters { get; private set; }

        /// <summary>
        /// Gets the remote SRTP/SRTCP protection parameters. This value is set automatically
        /// when the RTP session is linked to an RTP ICE session.
        /// </summary>
        /// <value>The remote SRTP/SRTCP protection parameters.</value>
        public Srtp.ProtectionParameters RemoteProtectionParameters { get; private set; }

        /// <summary>
        /// Triggers when control frames are sent.
        /// </summary>
        public event Action1<MediaControlFrame[]> OnSendControlFrames;

        /// <summary>
        /// Triggers when control frame responses are sent.
        /// </summary>
        public event Action1<MediaControlFrame[]> OnSendControlFrameResponses;

        /// <summary>
        /// Gets the senders.
        /// </summary>
        /// <value>The senders.</value>
        public Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] Senders
        {
            get { return _Senders; }
        }

        /// <summary>
        /// Gets the receivers.
        /// </summary>
        /// <value>The receivers.</value>
        public Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] Receivers
        {
            get { return _Receivers; }
        }

        /// <summary>
        /// Gets the first sender.
        /// </summary>
        /// <value>The first sender.</value>
        public Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> FirstSender
        {
            get
            {
                return Utility.FirstOrDefault(Senders);
            }
        }

        /// <summary>
        /// Gets the first receiver.
        /// </summary>
        /// <value>The first receiver.</value>
        public Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> FirstReceiver
        {
            get
            {
                return Utility.FirstOrDefault(Receivers);
            }
        }

        /// <summary>
        /// Gets the single sender.
        /// </summary>
        /// <value>The single sender.</value>
        public Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> SingleSender
        {
            get
            {
                return Utility.SingleOrDefault(Senders);
            }
        }

        /// <summary>
        /// Gets the single receiver.
        /// </summary>
        /// <value>The single receiver.</value>
        public Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> SingleReceiver
        {
            get
            {
                return Utility.SingleOrDefault(Receivers);
            }
        }

        /// <summary>
        /// Gets the default local synchronization source.
        /// </summary>
        /// <value>The default local synchronization source.</value>
        public long DefaultLocalSynchronizationSource
        {
            get
            {
                 return _DefaultSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the first local synchronization source.
        /// </summary>
        /// <value>The first local synchronization source.</value>
        public long FirstLocalSynchronizationSource
        {
            get
            {
                var sender = FirstSender;
                return (sender == null) ? 0 : sender.LocalSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the first remote synchronization source.
        /// </summary>
        /// <value>The first remote synchronization source.</value>
        public long FirstRemoteSynchronizationSource
        {
            get
            {
                var receiver = FirstReceiver;
                return (receiver == null) ? 0 : receiver.RemoteSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the single local synchronization source.
        /// </summary>
        /// <value>The single local synchronization source.</value>
        public long SingleLocalSynchronizationSource
        {
            get
            {
                var sender = SingleSender;
                return (sender == null) ? 0 : sender.LocalSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the single remote synchronization source.
        /// </summary>
        /// <value>The single remote synchronization source.</value>
        public long SingleRemoteSynchronizationSource
        {
            get
            {
                var receiver = SingleReceiver;
                return (receiver == null) ? 0 : receiver.RemoteSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the number of octets sent.
        /// </summary>
        /// <value>The number of octets sent.</value>
        public long OctetsSentRtp
        {
            get
            {
                long count = 0;
                foreach (Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> sender in Senders)
                {
                    count += sender.OctetsSentRtp;
                }
                return count;
            }
        }

        /// <summary>
        /// Gets the number of octets received.
        /// </summary>
        /// <value>The number of octets received.</value>
        public long OctetsReceivedRtp
        {
            get
            {
                long count = 0;
                foreach (Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver in Receivers)
                {
                    count += receiver.OctetsReceivedRtp;
                }
                return count;
            }
        }

        /// <summary>
        /// Gets or sets the function that returns the RTP transport system timestamp for an inbound packet.
        /// This should generally never be set outside of testing purposes.
        /// </summary>
        /// <value>The function that returns the RTP transport system timestamp for an inbound packet.</value>
        public Function0<long> GetInboundRtpTransportSystemTimestamp
        {
            get
            {
                return _GetInboundRtpTransportSystemTimestamp;
            }
            set
            {
                if (value != null)
                {
                    _GetInboundRtpTransportSystemTimestamp = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the function that returns the RTCP transport system timestamp for an inbound packet.
        /// This should generally never be set outside of testing purposes.
        /// </summary>
        /// <value>The function that returns the RTCP transport system timestamp for an inbound packet.</value>
        public Function0<long> GetInboundRtcpTransportSystemTimestamp
        {
            get
            {
                return _GetInboundRtcpTransportSystemTimestamp;
            }
            set
            {
                if (value != null)
                {
                    _GetInboundRtcpTransportSystemTimestamp = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the function that returns the RTCP transport system timestamp for an outbound packet.
        /// This should generally never be set outside of testing purposes.
        /// </summary>
        /// <value>The function that returns the RTCP transport system timestamp for an outbound packet.</value>
        public Function0<long> GetOutboundRtcpTransportSystemTimestamp
        {
            get
            {
                return _GetOutboundRtcpTransportSystemTimestamp;
            }
            set
            {
                if (value != null)
                {
                    _GetOutboundRtcpTransportSystemTimestamp = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a function to optionally transform the buffer data before it is decrypted and processed.
        /// This should generally never be set outside of testing purposes.
        /// </summary>
        public Function1<DataBuffer, DataBuffer> TestReceivedRtpBuffer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a function to optionally transform the buffer data before it is encrypted and sent.
        /// This should generally never be set outside of testing purposes.
        /// </summary>
        public Function1<DataBuffer, DataBuffer> TestSendingRtpBuffer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether REMB messages are enabled.
        /// </summary>
        /// <value>Whether REMB messages are enabled.</value>
        public bool RembEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the current loss-based outbound bandwidth estimate, in bits per second, as
        /// calculated by any <see cref="Sender{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> on this transport.
        /// This is based solely on RTCP Receiver
        /// Report metrics. -1 is returned if there are no active senders.
        /// </summary>
        /// <value>The current loss-based outbound bandwidth estimate, in bits per second.</value>
        public double LossBasedOutboundBandwidthEstimate
        {
            get
            {
                var lossBasedOutboundBandwidthEstimate = (double)0;

                if (SimulcastMode == VALMEBEX.IceLink.SimulcastMode.Disabled)
                {
                    var senders = Senders;
                    if (senders.Length != 0)
                    {
                        var lossBasedBandwidthEstimate = senders[0].LossBasedBandwidthEstimate;
                        if (lossBasedBandwidthEstimate != -1)
                        {
                            lossBasedOutboundBandwidthEstimate += lossBasedBandwidthEstimate;
                        }
                    }
                }
                else
                {
                    foreach (var sender in Senders)
                    {
                        var lossBasedBandwidthEstimate = sender.LossBasedBandwidthEstimate;
                        if (lossBasedBandwidthEstimate != -1)
                        {
                            lossBasedOutboundBandwidthEstimate += lossBasedBandwidthEstimate;
                        }
                    }
                }

                return (lossBasedOutboundBandwidthEstimate == 0) ? -1 : lossBasedOutboundBandwidthEstimate;
            }
        }

        /// <summary>
        /// Gets the current loss-based inbound bandwidth estimate, in bits per second, as
        /// calculated by any <see cref="Receiver{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> on this transport.
        /// This is based solely on RTCP Receiver
        /// Report metrics. -1 is returned if there are no active receivers.
        /// </summary>
        /// <value>The current loss-based inbound bandwidth estimate, in bits per second.</value>
        public double LossBasedInboundBandwidthEstimate
        {
            get
            {
                var lossBasedInboundBandwidthEstimate = (double)0;

                if (SimulcastMode == VALMEBEX.IceLink.SimulcastMode.Disabled)
                {
                    var receivers = Receivers;
                    if (receivers.Length != 0)
                    {
                        var lossBasedBandwidthEstimate = receivers[0].LossBasedBandwidthEstimate;
                        if (lossBasedBandwidthEstimate != -1)
                        {
                            lossBasedInboundBandwidthEstimate += lossBasedBandwidthEstimate;
                        }
                    }
                }
                else
                {
                    foreach (var receiver in Receivers)
                    {
                        var lossBasedBandwidthEstimate = receiver.LossBasedBandwidthEstimate;
                        if (lossBasedBandwidthEstimate != -1)
                        {
                            lossBasedInboundBandwidthEstimate += lossBasedBandwidthEstimate;
                        }
                    }
                }

                return (lossBasedInboundBandwidthEstimate == 0) ? -1 : lossBasedInboundBandwidthEstimate;
            }
        }

        /// <summary>
        /// Gets the initial loss-based outbound bandwidth estimate, in bits per second, as
        /// calculated by any <see cref="Sender{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> on this transport.
        /// This is based solely on RTCP Receiver
        /// Report metrics. -1 is returned if there are no active senders.
        /// </summary>
        /// <value>The initial loss-based outbound bandwidth estimate, in bits per second.</value>
        public double InitialLossBasedOutboundBandwidthEstimate
        {
            get
            {
                var initialLossBasedOutboundBandwidthEstimate = (double)0;

                if (SimulcastMode == VALMEBEX.IceLink.SimulcastMode.Disabled)
                {
                    var senders = Senders;
                    if (senders.Length != 0)
                    {
                        var initialLossBasedBandwidthEstimate = senders[0].InitialLossBasedBandwidthEstimate;
                        if (initialLossBasedBandwidthEstimate != -1)
                        {
                            initialLossBasedOutboundBandwidthEstimate += initialLossBasedBandwidthEstimate;
                        }
                    }
                }
                else
                {
                    foreach (var sender in Senders)
                    {
                        var initialLossBasedBandwidthEstimate = sender.InitialLossBasedBandwidthEstimate;
                        if (initialLossBasedBandwidthEstimate != -1)
                        {
                            initialLossBasedOutboundBandwidthEstimate += initialLossBasedBandwidthEstimate;
                        }
                    }
                }

                return (initialLossBasedOutboundBandwidthEstimate == 0) ? -1 : initialLossBasedOutboundBandwidthEstimate;
            }
        }

        /// <summary>
        /// Gets the initial loss-based inbound bandwidth estimate, in bits per second, as
        /// calculated by any <see cref="Receiver{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> on this transport.
        /// This is based solely on RTCP Receiver
        /// Report metrics. -1 is returned if there are no active receivers.
        /// </summary>
        /// <value>The initial loss-based inbound bandwidth estimate, in bits per second.</value>
        public double InitialLossBasedInboundBandwidthEstimate
        {
            get
            {
                var initialLossBasedInboundBandwidthEstimate = (double)0;

                if (SimulcastMode == VALMEBEX.IceLink.SimulcastMode.Disabled)
                {
                    var receivers = Receivers;
                    if (receivers.Length != 0)
                    {
                        var initialLossBasedBandwidthEstimate = receivers[0].InitialLossBasedBandwidthEstimate;
                        if (initialLossBasedBandwidthEstimate != -1)
                        {
                            initialLossBasedInboundBandwidthEstimate += initialLossBasedBandwidthEstimate;
                        }
                    }
                }
                else
                {
                    foreach (var receiver in Receivers)
                    {
                        var initialLossBasedBandwidthEstimate = receiver.InitialLossBasedBandwidthEstimate;
                        if (initialLossBasedBandwidthEstimate != -1)
                        {
                            initialLossBasedInboundBandwidthEstimate += initialLossBasedBandwidthEstimate;
                        }
                    }
                }

                return (initialLossBasedInboundBandwidthEstimate == 0) ? -1 : initialLossBasedInboundBandwidthEstimate;
            }
        }

        /// <summary>
        /// Gets the most recently calculated outbound bitrate, in bits per second, from
        /// the remote endpoint's bandwidth estimate. The most recent REMB RTCP control
        /// frame takes precedence.
        /// </summary>
        /// <value>The most recently calculated outbound bitrate, in bits per second.</value>
        public double RequestedOutboundBitrate
        {
            get
            {
                return _RequestedOutboundBitrate;
            }
        }

        /// <summary>
        /// Gets the most recently calculated inbound bitrate, in bits per second, from
        /// the loss-based sender's bandwidth estimate. The overall inbound bandwidth
        /// estimate triumphs over the simulcast-based inbound bandwidth estimates.
        /// </summary>
        /// <value>The most recently calculated inbound bitrate, in bits per second.</value>
        public double RequestedInboundBitrate
        {
            get
            {
                return _RequestedInboundBitrate;
            }
        }

        /// <summary>
        /// Gets the outbound bandwidth estimate to the remote endpoint, in bits per second.
        /// -1 is returned if there are no active senders.
        /// </summary>
        /// <value>The outbound bandwidth estimate to the remote endpoint, in bits per second.</value>
        public double OutboundBandwidthEstimate
        {
            get
            {
                return LossBasedOutboundBandwidthEstimate;
            }
        }

        /// <summary>
        /// Gets the inbound bandwidth estimate from the remote endpoint, in bits per second.
        /// -1 is returned if there are no active receivers.
        /// </summary>
        /// <value>The inbound bandwidth estimate from the remote endpoint, in bits per second.</value>
        public double InboundBandwidthEstimate
        {
            get
            {
                return LossBasedInboundBandwidthEstimate;
            }
        }

        /// <summary>
        /// Gets the initial outbound bandwidth estimate to the remote endpoint, in bits
        /// per second. -1 is returned if there are no active senders.
        /// </summary>
        /// <value>The initial outbound bandwidth estimate to the remote endpoint, in bits per second.</value>
        public double InitialOutboundBandwidthEstimate
        {
            get
            {
                return InitialLossBasedOutboundBandwidthEstimate;
            }
        }

        /// <summary>
        /// Gets the initial inbound bandwidth estimate from the remote endpoint, in bits
        /// per second. -1 is returned if there are no active receivers.
        /// </summary>
        /// <value>The initial inbound bandwidth estimate from the remote endpoint, in bits per second.</value>
        public double InitialInboundBandwidthEstimate
        {
            get
            {
                return InitialLossBasedInboundBandwidthEstimate;
            }
        }

        /// <summary>
        /// Gets or sets the test round trip time, in milliseconds. -1 is returned if the
        /// round trip time is not known.
        /// </summary>
        /// <value>The test round trip time, in milliseconds.</value>
        public int TestRoundTripTime
        {
            get
            {
                return _TestRoundTripTime;
            }
            set
            {
                _TestRoundTripTime = value;
            }
        }

        /// <summary>
        /// Gets the round trip time, in milliseconds. -1 is returned if the
        /// round trip time is not known.
        /// </summary>
        /// <value>The round trip time, in milliseconds.</value>
        public int RoundTripTime
        {
            get
            {
                var testRoundTripTime = TestRoundTripTime;
                if (testRoundTripTime >= 0)
                {
                    return testRoundTripTime;
                }

                foreach (var sender in Senders)
                {
                    var roundTripTime = sender.RoundTripTime;
                    if (roundTripTime >= 0)
                    {
                        return roundTripTime;
                    }
                }

                var rtpTransport = RtpTransport;
                if (rtpTransport != null)
                {
                    return rtpTransport.RoundTripTime;
                }

                return -1;
            }
        }

        /// <summary>
        /// Gets the hex dump.
        /// </summary>
        /// <value>The hex dump.</value>
        public HexDump HexDump { get; private set; }
        
        /// <summary>
        /// For testing only.
        /// </summary>
        internal long ReferenceReceiveRtpTimestamp
        {
            get
            {
                return (FirstReceiver == null) ? -1 : FirstReceiver.ReferenceReceiveRtpTimestamp;
            }
        }

        /// <summary>
        /// For testing only.
        /// </summary>
        internal long ReferenceReceiveNtpTimestamp
        {
            get
            {
                return (FirstReceiver == null) ? -1 : FirstReceiver.ReferenceReceiveNtpTimestamp;
            }
        }

        /// <summary>
        /// For testing only.
        /// </summary>
        internal long ReferenceReceiveNtpTimestampTicks
        {
            get
            {
                return (FirstReceiver == null) ? -1 : FirstReceiver.ReferenceReceiveNtpTimestampTicks;
            }
        }

        //
        // METHODS
        //

        #region Common

        /// <summary>
        /// Gets the <see cref="Sender{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> based on a local RTP stream ID
        /// </summary>
        /// <param name="localRtpStreamId">The local RTP stream ID.</param>
        /// <returns>The <see cref="Sender{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> if it exists, null otherwise.</returns>
        private Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetSender(string localRtpStreamId)
        {
            foreach (var sender in Senders)
            {
                if (sender.LocalRtpStreamId == localRtpStreamId)
                {
                    return sender;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the <see cref="Sender{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> based on an SSRC.
        /// </summary>
        /// <param name="localSynchronizationSource">The local synchornization source.</param>
        /// <returns>The <see cref="Sender{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> if it exists, null otherwise.</returns>
        private Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetSender(long localSynchronizationSource)
        {
            return GetSender(localSynchronizationSource, null, null, -1, false);
        }

        /// <summary>
        /// Gets the <see cref="Sender{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> based on an SSRC.
        /// </summary>
        /// <param name="localSynchronizationSource">The local synchronization source.</param>
        /// <param name="localRtpStreamId">The local RTP stream ID.</param>
        /// <param name="localRepairedRtpStreamId">The local repaired RTP stream ID.</param>
        /// <param name="initialSendBandwidthEstimate">The initial send bandwidth estimate.</param>
        /// <param name="create">Whether to create the sender if it does not exist.</param>
        /// <returns>The <see cref="Sender{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> if it was found or created, null otherwise.</returns>
        private Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetSender(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate, bool create)
        {
            if (localSynchronizationSource == DefaultLocalSynchronizationSource)
            {
                return _DefaultSender;
            }
            else
            {
                foreach (var sender in Senders)
                {
                    if (sender.LocalSynchronizationSource == localSynchronizationSource)
                    {
                        return sender;
                    }
                }
            }

            if (!create)
            {
                return null;
            }

            return GetOrAddSenderWithLock(localSynchronizationSource, localRtpStreamId, localRepairedRtpStreamId, initialSendBandwidthEstimate);
        }

        /// <summary>
        /// Gets the <see cref="Receiver{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> based on a remote RTP stream ID.
        /// </summary>
        /// <param name="remoteRtpStreamId">The remote RTP stream ID.</param>
        /// <returns>The <see cref="Receiver{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> if it exists, and null otherwise.</returns>
        private Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetReceiver(string remoteRtpStreamId)
        {
            foreach (var receiver in Receivers)
            {
                if (receiver.RemoteRtpStreamId == remoteRtpStreamId)
                {
                    return receiver;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the <see cref="Receiver{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> based on an SSRC.
        /// </summary>
        /// <param name="remoteSynchronizationSource">The remote synchronization source.</param>
        /// <returns>The <see cref="Receiver{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> if it exists, null otherwise.</returns>
        private Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetReceiver(long remoteSynchronizationSource)
        {
            return GetReceiver(remoteSynchronizationSource, null, false);
        }

        /// <summary>
        /// Gets the <see cref="Receiver{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> based on an SSRC and header extension.
        /// </summary>
        /// <param name="remoteSynchronizationSource">The remote synchronization source.</param>
        /// <param name="iheaderExtension">The header extension.</param>
        /// <param name="create">Whether to create the receiver if it does not exist.</param>
        /// <returns>The <see cref="Receiver{TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection}" /> if it was found or created, null otherwise.</returns>
        private Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetReceiver(long remoteSynchronizationSource, IRtpHeaderExtension iheaderExtension, bool create)
        {
            foreach (var receiver in Receivers)
            {
                if (receiver.RemoteSynchronizationSource == remoteSynchronizationSource)
                {
                    return receiver;
                }
            }

            if (create)
            {
                string remoteRtpStreamId = null;
                string remoteRepairedRtpStreamId = null;
                int initialReceiveBandwidthEstimate = -1;

                var rawHeaderExtension = iheaderExtension as RawHeaderExtension;
                var extensionRegistry = ExtensionParameters.RtpHeaderExtensionRegistry;
                if (rawHeaderExtension != null && extensionRegistry != null && extensionRegistry.NumberOfNegotiatedExtensions > 0)
                {
                    var headerExtension = HeaderExtension.ParseRawHeaderExtension(rawHeaderExtension, extensionRegistry);
                    if (headerExtension != null)
                    {
                        var sdesRtpStreamId = headerExtension.SdesRtpStreamId;
                        if (sdesRtpStreamId != null)
                        {
                            remoteRtpStreamId = sdesRtpStreamId.Text;
                            remoteRepairedRtpStreamId = Parameters.GetRemoteRepairedRtpStreamId(remoteRtpStreamId);
                            initialReceiveBandwidthEstimate = Parameters.GetInitialReceiveBandwidthEstimate(remoteRtpStreamId);
                        }
                    }
                }

                return GetOrAddReceiverWithLock(remoteSynchronizationSource, remoteRtpStreamId, remoteRepairedRtpStreamId, initialReceiveBandwidthEstimate);
            }

            return null;
        }
        
        #endregion

        #region Lifecycle & Protection

        public bool SetProtectionParameters(Srtp.ProtectionParameters localProtectionParameters, Srtp.ProtectionParameters remoteProtectionParameters)
        {
            if (localProtectionParameters.ProtectionProfileString != remoteProtectionParameters.ProtectionProfileString)
            {
                _log.Error(_LogScope, "Cannot set protection parameters. Protection profiles do not match.");
                return false;
            }

            LocalProtectionParameters = localProtectionParameters;
            RemoteProtectionParameters = remoteProtectionParameters;
            return true;
        }

        public override bool DoStart()
        {
            if (Parameters == null)
            {
                _log.Error(_LogScope, "Cannot start. Parameters are not set.");
                return false;
            }

            if (LocalProtectionParameters == null || RemoteProtectionParameters == null)
            {
                _log.Error(_LogScope, "Cannot start. Protection parameters are not set.");
                return false;
            }

            if (RtpTransport.IsClosed)
            {
                _log.Error(_LogScope, "Cannot start. Inner RTP transport is closed.");
                return false;
            }

            if (RtcpTransport.IsClosed)
            {
                _log.Error(_LogScope, "Cannot start. Inner RTCP transport is closed.");
                return false;
            }

            if (Listener == null)
            {
                _log.Error(_LogScope, "Cannot start. Listener is not set.");
                return false;
            }

            _DefaultSender = CreateSender(DefaultLocalSynchronizationSource, null, null, -1);

            // create senders
            var localSynchronizationSources = Parameters.LocalSynchronizationSources;
            var localRtpStreamIds = Parameters.LocalRtpStreamIds;
            var localRepairedRtpStreamIds = Parameters.LocalRepairedRtpStreamIds;
            var initialSendBandwidthEstimates = Parameters.InitialSendBandwidthEstimates;
            for (int c = 0; c < localSynchronizationSources.Length; c++)
            {
                GetOrAddSenderWithLock(localSynchronizationSources[c], localRtpStreamIds[c], localRepairedRtpStreamIds[c], initialSendBandwidthEstimates[c]);
            }

            // create receivers
            var remoteSynchronizationSources = Parameters.RemoteSynchronizationSources;
            var remoteRtpStreamIds = Parameters.RemoteRtpStreamIds;
            var remoteRepairedRtpStreamIds = Parameters.RemoteRepairedRtpStreamIds;
            var initialReceiveBandwidthEstimates = Parameters.InitialReceiveBandwidthEstimates;
            for (int c = 0; c < remoteSynchronizationSources.Length; c++)
            {
                GetOrAddReceiverWithLock(remoteSynchronizationSources[c], remoteRtpStreamIds[c], remoteRepairedRtpStreamIds[c], initialReceiveBandwidthEstimates[c]);
            }

            // hook listener
            Listener.OnReceiveRtp -= ListenerOnReceiveRtp;
            Listener.OnReceiveRtp += ListenerOnReceiveRtp;
            Listener.OnReceiveRtcp -= ListenerOnReceiveRtcp;
            Listener.OnReceiveRtcp += ListenerOnReceiveRtcp;
            return true;
        }

        public override bool DoStop()
        {
            // remove listener
            Listener.OnReceiveRtcp -= ListenerOnReceiveRtcp;
            Listener.OnReceiveRtp -= ListenerOnReceiveRtp;

            // remove receivers
            foreach (var receiver in Receivers)
            {
                RemoveReceiver(receiver.RemoteSynchronizationSource);
            }

            // remove senders
            foreach (var sender in Senders)
            {
                RemoveSender(sender.LocalSynchronizationSource);
            }

            DestroySender(_DefaultSender);
            return true;
        }

        private void UpdateSendingPrimaryIceTransport(VALMEBEX.IceLink.Transport iceTransport)
        {
            var senders = Senders;
            if (senders != null)
            {
                foreach (var sender in senders)
                {
                    sender.RtpTransport = iceTransport;
                }
            }
        }

        private void UpdateSendingSecondaryIceTransport(VALMEBEX.IceLink.Transport iceTransport)
        {
            var senders = Senders;
            if (senders != null)
            {
                foreach (var sender in senders)
                {
                    sender.RtcpTransport = iceTransport;
                }
            }
        }

        private Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetOrAddSenderWithLock(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate)
        {
            lock (_SendersLock)
            {
                var sender = (localSynchronizationSource != -1) ? GetSender(localSynchronizationSource) : null;
                if (sender == null)
                {
                    sender = (localRtpStreamId != null) ? GetSender(localRtpStreamId) : null;
                    if (sender == null)
                    {
                        sender = CreateSender(localSynchronizationSource, localRtpStreamId, localRepairedRtpStreamId, initialSendBandwidthEstimate);
                        var sendersList = new List<Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>>();
                        foreach (var existingSender in _Senders)
                        {
                            sendersList.Add(existingSender);
                        }
                        sendersList.Add(sender);
                        _Senders = sendersList.ToArray();
                    }
                }
                return sender;
            }
        }

        private bool RemoveSender(long localSynchronizationSource)
        {
            lock (_SendersLock)
            {
                var sender = GetSender(localSynchronizationSource);
                if (sender == null)
                {
                    return false;
                }                
                DestroySender(sender);
                var sendersList = new List<Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>>(_Senders);
                sendersList.Remove(sender);
                _Senders = sendersList.ToArray();
                return true;
            }
        }

        private Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> CreateSender(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate)
        {
            return new Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>(Type, localSynchronizationSource, localRtpStreamId, localRepairedRtpStreamId, initialSendBandwidthEstimate, NackConfig, RedFecConfig, Parameters, FormatParameters, ExtensionParameters, LocalProtectionParameters, RemoteProtectionParameters, HexDump, RtpTransport, RtcpTransport)
            {
                TestSendingRtpBuffer = TestSendingRtpBuffer
            };
        }

        private void DestroySender(Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> sender)
        {
            sender.TestSendingRtpBuffer = null;
            sender.Destroy();
        }

        private Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetOrAddReceiverWithLock(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId, int initialReceiveBandwidthEstimate)
        {
            lock (_ReceiversLock)
            {
                var receiver = (remoteSynchronizationSource != -1) ? GetReceiver(remoteSynchronizationSource) : null;
                if (receiver == null)
                {
                    receiver = (remoteRtpStreamId != null) ? GetReceiver(remoteRtpStreamId) : null;
                    if (receiver == null)
                    {
                        receiver = CreateReceiver(remoteSynchronizationSource, remoteRtpStreamId, remoteRepairedRtpStreamId, initialReceiveBandwidthEstimate);
                        var receiversList = new List<Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>>();
                        foreach (var existingReceiver in _Receivers)
                        {
                            receiversList.Add(existingReceiver);
                        }
                        receiversList.Add(receiver);
                        _Receivers = receiversList.ToArray();
                    }
                }
                return receiver;
            }
        }

        private bool RemoveReceiver(long remoteSynchronizationSource)
        {
            lock (_ReceiversLock)
            {
                var receiver = GetReceiver(remoteSynchronizationSource);
                if (receiver == null)
                {
                    return false;
                }
                DestroyReceiver(receiver);
                var receiversList = new List<Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>>(_Receivers);
                receiversList.Remove(receiver);
                _Receivers = receiversList.ToArray();
                return true;
            }
        }

        private Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> CreateReceiver(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId, int initialReceiveBandwidthEstimate)
        {
            return new Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>(Type, remoteSynchronizationSource, remoteRtpStreamId, remoteRepairedRtpStreamId, initialReceiveBandwidthEstimate, NackConfig, RedFecConfig, JitterConfig, LegacyReceiver, Parameters, FormatParameters, ExtensionParameters, LocalProtectionParameters, RemoteProtectionParameters, HexDump, CreateFrameArray)
            {
                CreateFrame = CreateFrame,
                ReceiveFrame = ReceiveFrame,
                SendControlFrames = SendControlFrames,
                TestReceivedRtpBuffer = TestReceivedRtpBuffer
            };
        }

        private void DestroyReceiver(Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver)
        {
            receiver.CreateFrame = null;
            receiver.ReceiveFrame = null;
            receiver.SendControlFrames = null;
            receiver.TestReceivedRtpBuffer = null;
            receiver.Destroy();
        }

        private void ListenerOnReceiveRtp(InboundRtp rtp)
        {
            rtp.TransportSystemTimestamp = GetInboundRtpTransportSystemTimestamp();
            var ssrc = rtp.Header.SynchronizationSource;
            var receiver = GetReceiver(ssrc, rtp.Header.HeaderExtension, true);
            if (receiver.ReceiveRtp(rtp, RoundTripTime))
            {
                SendReport(-1);
            }
        }

        private void ListenerOnReceiveRtcp(InboundRtcp rtcp)
        {
            rtcp.TransportSystemTimestamp = GetInboundRtcpTransportSystemTimestamp();
            if (rtcp.Frames.Length != 0 && rtcp.Frames[0].PayloadType == SRControlFrame.RegisteredPayloadType)
            {
                var sr = rtcp.Frames[0] as SRControlFrame;
                var packetLengthValue = sr.GetDynamicValue("VALMEBEX.IceLink.BundleTransport.RtcpPacketLengthKey");
                if (packetLengthValue != null)
                {
                    var packetLength = ((IntegerHolder)packetLengthValue).Value;
                    var ssrc = sr.SynchronizationSource;
                    var receiver = GetReceiver(ssrc);
                    if (receiver != null)
                    {
                        receiver.UpdateRtcpReceiverStatistics(packetLength);
                    }
                }
            }
            ProcessInboundRtcp(rtcp);
            ReceiveControlFrames(rtcp.Frames);
        }

        /// <summary>
        /// Resets the inbound bitrate, which uses an exponential moving average.
        /// This is useful for temporarily or permanently stopping the bandwidth estimate from
        /// being advertised through TMMBR/REMB.
        /// </summary>
        /// <param name="remoteSynchronizationSource">The remote synchronization source to reset.</param>
        public void ResetInboundCurrentBitrate(long remoteSynchronizationSource)
        {
            var receiver = GetReceiver(remoteSynchronizationSource);
            if (receiver != null)
            {
                receiver.ResetCurrentBitrate();
            }
        }

        /// <summary>
        /// Resets the outbound bitrate, which uses an exponential moving average.
        /// This is useful for temporarily or permanently stopping the bandwidth estimate from
        /// being used.
        /// </summary>
        /// <param name="localSynchronizationSource">The local synchronization source to reset.</param>
        public void ResetOutboundCurrentBitrate(long localSynchronizationSource)
        {
            var sender = GetSender(localSynchronizationSource);
            if (sender != null)
            {
                sender.ResetCurrentBitrate();
            }
        }

        /// <summary>
        /// Resets the inbound bandwidth estimate. This may only be invoked on single-receiver
        /// transports. This is useful for mitigating problems associated with receiving inaccurate
        /// TMMBR requests or receiving TMMBR requests too late in the debugging process to turn
        /// bandwidth estimation off cleanly.
        /// </summary>
        /// <param name="initialBandwidthEstimate">The new initial bandwidth estimate, in bits per second.</param>
        /// <param name="remoteSynchronizationSource">The remote synchronization source that was reset, if any.</param>
        /// <param name="remoteRtpStreamId">The remote RTP stream ID that was reset, if any.</param>
        /// <returns>true if the bandwidth estimate was reset, false otherwise.</returns>
        public bool ResetInboundBandwidthEstimate(double initialBandwidthEstimate, out long remoteSynchronizationSource, out string remoteRtpStreamId)
        {
            var receivers = Receivers;
            if (receivers == null || receivers.Length == 0)
            {
                remoteSynchronizationSource = -1;
                remoteRtpStreamId = null;
                return false;
            }
            else if (receivers.Length > 1)
            {
                throw new Exception("Resetting the inbound bandwidth estimate is only possible for single-receiver transports.");
            }
            else
            {
                var receiver = receivers[0];
                receiver.ResetBandwidthEstimate(initialBandwidthEstimate);
                remoteSynchronizationSource = receiver.RemoteSynchronizationSource;
                remoteRtpStreamId = receiver.RemoteRtpStreamId;
                return true;
            }
        }

        /// <summary>
        /// Resets the outbound bandwidth estimate. This may only be invoked on single-sender
        /// transports. This is useful for mitigating problems associated with receiving inaccurate
        /// TMMBR requests or receiving TMMBR requests too late in the debugging process to turn
        /// bandwidth estimation off cleanly.
        /// </summary>
        /// <param name="initialBandwidthEstimate">The new initial bandwidth estimate, in bits per second.</param>
        /// <param name="localSynchronizationSource">The local synchronization source that was reset, if any.</param>
        /// <param name="localRtpStreamId">The local RTP stream ID that was reset, if any.</param>
        /// <returns>true if the bandwidth estimate was reset, false otherwise.</returns>
        public bool ResetOutboundBandwidthEstimate(double initialBandwidthEstimate, out long localSynchronizationSource, out string localRtpStreamId)
        {
            var senders = Senders;
            if (senders == null || senders.Length == 0)
            {
                localSynchronizationSource = -1;
                localRtpStreamId = null;
                return false;
            }
            else if (senders.Length > 1)
            {
                throw new Exception("Resetting the outbound bandwidth estimate is only possible for single-sender transports.");
            }
            else
            {
                var sender = senders[0];
                sender.ResetBandwidthEstimate(initialBandwidthEstimate);
                localSynchronizationSource = sender.LocalSynchronizationSource;
                localRtpStreamId = sender.LocalRtpStreamId;
                return true;
            }
        }

        #endregion

        #region Media Send

        public override int DoSendFrame(TFrame frame)
        {
            var ssrc = frame.SynchronizationSource;
            var localRtpStreamId = frame.RtpStreamId;
            var localRepairedRtpStreamId = frame.RepairedRtpStreamId;
            var sender = GetSender(ssrc, localRtpStreamId, localRepairedRtpStreamId, -1, true);
            var packetizedBuffer = frame.GetBuffer(true);
            if (packetizedBuffer == null)
            {
                _log.Error(_LogScope, String.Format("Discarding outbound frame for SSRC {0}. No packetized buffers.", ssrc));
                return SendFrameErrorNoPacketizedBuffers;
            }
            var result = sender.SendFrame(frame, packetizedBuffer);
            if (result == SendFrameSuccess && !packetizedBuffer.Format.IsInjected)
            {
                SendReport(frame.SystemTimestamp);
            }
            return result;
        }

        #endregion

        #region Control Send

        public override int DoSendControlFrames(MediaControlFrame[] controlFrames, long frameSystemTimestamp)
        {
            var outboundRtcp = new OutboundRtcp()
            {
                Frames = controlFrames,
                TransportSystemTimestamp = GetOutboundRtcpTransportSystemTimestamp()
            };
            var result = DoSendOutboundRtcp(outboundRtcp, frameSystemTimestamp);
            if (result == SendFrameSuccess)
            {
                var handler = OnSendControlFrames;
                if (handler != null)
                {
                    handler(outboundRtcp.Frames);
                }
            }
            return result;
        }

        public override int DoSendControlFrameResponses(MediaControlFrame[] controlFrameResponses)
        {
            var outboundRtcp = new OutboundRtcp()
            {
                Frames = controlFrameResponses,
                TransportSystemTimestamp = GetOutboundRtcpTransportSystemTimestamp()
            };
            var result = DoSendOutboundRtcp(outboundRtcp, -1);
            if (result == SendFrameSuccess)
            {
                var handler = OnSendControlFrameResponses;
                if (handler != null)
                {
                    handler(outboundRtcp.Frames);
                }
            }
            return result;
        }

        private int DoSendOutboundRtcp(OutboundRtcp rtcp, long frameSystemTimestamp)
        {
            // Require that REMB is enabled and that it is an appropriate time to send an REMB.
            if (CanSendRemb(rtcp.TransportSystemTimestamp))
            {
                var rembControlFrame = GetRembControlFrame();
                if (rembControlFrame != null)
                {
                    rtcp.Frames = MediaControlFrame.AddControlFrame(rtcp.Frames, rembControlFrame, 0);
                    _LastRembSentSystemTimestamp = rtcp.TransportSystemTimestamp;
                }
            }

            // process outbound RTCP
            ProcessOutboundRtcp(rtcp);

            // return early if there are no frames to send.
            if (rtcp.Frames.Length == 0 && !CanSendReport(rtcp.TransportSystemTimestamp))
            {
                return SendFrameErrorRateLimited;
            }

            // determine sync source to report on. use receive-only, send-only, or inactive sync source placeholder.
            var senderSynchronizationSource = FirstLocalSynchronizationSource;
            if (senderSynchronizationSource == 0)
            {
                senderSynchronizationSource = DefaultLocalSynchronizationSource;
            }

            // process existing sync source report blocks and add new control frames to packet.
            if (rtcp.Frames.Length > 1 || CanSendReport(rtcp.TransportSystemTimestamp))
            {
                var reportControlFrames = GetReportControlFrames(rtcp.TransportSystemTimestamp, frameSystemTimestamp);
                rtcp.Frames = MediaControlFrame.AddControlFrames(rtcp.Frames, reportControlFrames, 0);
                _LastReportSentSystemTimestamp = rtcp.TransportSystemTimestamp;

                var sdesControlFrame = GetSdesControlFrame();
                rtcp.Frames = MediaControlFrame.AddControlFrame(rtcp.Frames, sdesControlFrame, reportControlFrames.Length);

                senderSynchronizationSource = reportControlFrames[0].SynchronizationSource;
            }

            // send control frames
            var sender = GetSender(senderSynchronizationSource);
            if (sender == null)
            {
                return SendFrameErrorUnknownSynchronizationSource;
            }
            return sender.SendControlFrames(rtcp.Frames);
        }

        /// <summary>
        /// Determines whether it is an appropriate time to send a report.
        /// </summary>
        /// <param name="systemTimestamp"></param>
        /// <returns></returns>
        public bool CanSendReport(long systemTimestamp)
        {
            var reportIntervalTicks = ReportIntervalTicks;
            if (HasUnreportedLoss())
            {
                var bandwidth = ConstraintUtility.Min(InboundBandwidthEstimate, OutboundBandwidthEstimate);
                if (bandwidth == -1)
                {
                    reportIntervalTicks = MathAssistant.Min(reportIntervalTicks, Constants.TicksPerSecond);
                }
                else
                {
                    reportIntervalTicks = MathAssistant.Min(reportIntervalTicks, (int)(360d / bandwidth * (double)Constants.TicksPerSecond));
                }
            }
            return (_LastReportSentSystemTimestamp == -1 || (systemTimestamp - _LastReportSentSystemTimestamp) >= reportIntervalTicks);
        }

        /// <summary>
        /// Determines whether it is an appropriate time to send an REMB.
        /// </summary>
        /// <param name="systemTimestamp"></param>
        /// <returns></returns>
        public bool CanSendRemb(long systemTimestamp)
        {
            if (!RembEnabled)
            {
                return false;
            }
            return (_LastRembSentSystemTimestamp == -1 || (systemTimestamp - _LastRembSentSystemTimestamp) >= RembIntervalTicks);
        }

        private void ProcessOutboundRtcp(OutboundRtcp rtcp)
        {
            for (int c = 0; c < rtcp.Frames.Length; c++)
            {
                var rawFrame = rtcp.Frames[c];
                if (rawFrame.PayloadType == SRControlFrame.RegisteredPayloadType)
                {
                    _log.Warn(_LogScope, String.Format("Discarding outbound SR control frame. SR control frames are generated internally."));
                    rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                }
                else if (rawFrame.PayloadType == RRControlFrame.RegisteredPayloadType)
                {
                    _log.Warn(_LogScope, String.Format("Discarding outbound RR control frame. RR control frames are generated internally."));
                    rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                }
                else if (rawFrame.PayloadType == SdesControlFrame.RegisteredPayloadType)
                {
                    _log.Warn(_LogScope, String.Format("Discarding outbound SDES control frame. SDES control frames are generated internally."));
                    rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                }
                else if (rawFrame.PayloadType == PayloadSpecificControlFrame.RegisteredPayloadType)
                {
                    PayloadSpecificControlFrame psFrame;
                    psFrame = (PayloadSpecificControlFrame)rawFrame;

                    if (psFrame.PacketSenderSynchronizationSource == 0)
                    {
                        psFrame.PacketSenderSynchronizationSource = FirstLocalSynchronizationSource;
                    }

                    if (psFrame.PacketSenderSynchronizationSource == 0)
                    {
                        psFrame.PacketSenderSynchronizationSource = DefaultLocalSynchronizationSource;
                    }

                    if (psFrame.FeedbackMessageType == RembControlFrame.RegisteredFeedbackMessageType)
                    {
                        var rembFrame = (RembControlFrame)psFrame;
                        rembFrame.MediaSourceSynchronizationSource = 0;
                        foreach (var ssrcEntry in rembFrame.SsrcEntries)
                        {
                            var receiver = GetReceiver(ssrcEntry);
                            if (receiver == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding outbound REMB control frame with SSRC entry {0}. Unrecognized remote synchronization source.", ssrcEntry));
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (psFrame.MediaSourceSynchronizationSource == 0)
                        {
                            psFrame.MediaSourceSynchronizationSource = SingleRemoteSynchronizationSource;
                        }

                        Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver = null;
                        long mediaSourceSynchronizationSource = psFrame.MediaSourceSynchronizationSource;
                        if (mediaSourceSynchronizationSource > 0)
                        {
                            receiver = GetReceiver(mediaSourceSynchronizationSource);
                        }
                        
                        if (psFrame.FeedbackMessageType == PliControlFrame.RegisteredFeedbackMessageType)
                        {
                            if (receiver == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding outbound PLI control frame for SSRC {0}. Unrecognized remote synchronization source.", mediaSourceSynchronizationSource));
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                            else if (receiver.CanSendPli(PliIntervalTicks, rtcp.TransportSystemTimestamp))
                            {
                                if (_log.IsDebugEnabled) { _log.Debug(_LogScope, String.Format("Sending PLI control frame for SSRC {0}.", mediaSourceSynchronizationSource)); }
                            }
                            else
                            {
                                if (_log.IsVerboseEnabled) { _log.Verbose(_LogScope, String.Format("Discarding outbound PLI control frame for SSRC {0}. Rate limit exceeded.", mediaSourceSynchronizationSource)); }
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                        }
                        else if (psFrame.FeedbackMessageType == FirControlFrame.RegisteredFeedbackMessageType)
                        {
                            if (receiver == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding outbound FIR control frame for SSRC {0}. Unrecognized remote synchronization source.", mediaSourceSynchronizationSource));
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                            else if (receiver.CanSendFir(CcmIntervalTicks, CcmIncrementIntervalTicks, rtcp.TransportSystemTimestamp))
                            {
                                var firFrame = (FirControlFrame)psFrame;
                                var sequenceNumber = receiver.GetCcmSendSequenceNumber();
                                foreach (var firEntry in firFrame.Entries)
                                {
                                    if (firEntry.SynchronizationSource == 0)
                                    {
                                        firEntry.SynchronizationSource = receiver.RemoteSynchronizationSource;
                                    }
                                    firEntry.SequenceNumber = sequenceNumber;
                                }
                                if (_log.IsDebugEnabled) { _log.Debug(_LogScope, String.Format("Sending FIR control frame for SSRC {0} with sequence number {1}.", mediaSourceSynchronizationSource, sequenceNumber)); }
                            }
                            else
                            {
                                if (_log.IsVerboseEnabled) { _log.Verbose(_LogScope, String.Format("Discarding outbound FIR control frame for SSRC {0}. Rate limit exceeded.", mediaSourceSynchronizationSource)); }
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                        }
                        else if (psFrame.FeedbackMessageType == LrrControlFrame.RegisteredFeedbackMessageType)
                        {
                            if (receiver == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding outbound LRR control frame for SSRC {0}. Unrecognized remote synchronization source.", mediaSourceSynchronizationSource));
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                            else if (receiver.CanSendLrr(CcmIntervalTicks, CcmIncrementIntervalTicks, rtcp.TransportSystemTimestamp))
                            {
                                var lrrFrame = (LrrControlFrame)psFrame;
                                var sequenceNumber = receiver.GetCcmSendSequenceNumber();
                                foreach (var lrrEntry in lrrFrame.Entries)
                                {
                                    if (lrrEntry.SynchronizationSource == 0)
                                    {
                                        lrrEntry.SynchronizationSource = receiver.RemoteSynchronizationSource;
                                    }
                                    lrrEntry.SequenceNumber = sequenceNumber;
                                    lrrEntry.PayloadType = receiver.CurrentPayloadType;
                                }
                                if (_log.IsDebugEnabled) { _log.Debug(_LogScope, String.Format("Sending LRR control frame for SSRC {0} with sequence number {1}.", mediaSourceSynchronizationSource, sequenceNumber)); }
                            }
                            else
                            {
                                if (_log.IsVerboseEnabled) { _log.Verbose(_LogScope, String.Format("Discarding outbound LRR control frame for SSRC {0}. Rate limit exceeded.", mediaSourceSynchronizationSource)); }
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                        }
                        else if (receiver == null)
                        {
                            _log.Warn(_LogScope, String.Format("Discarding outbound payload-specific control frame for SSRC {0} with feedback message type {1}. Unrecognized remote synchronization source.", mediaSourceSynchronizationSource, psFrame.FeedbackMessageType));
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                    }
                }
                else if (rawFrame.PayloadType == RtpControlFrame.RegisteredPayloadType)
                {
                    var rtpFrame = (RtpControlFrame)rawFrame;

                    if (rtpFrame.PacketSenderSynchronizationSource == 0)
                    {
                        rtpFrame.PacketSenderSynchronizationSource = FirstLocalSynchronizationSource;
                    }

                    if (rtpFrame.PacketSenderSynchronizationSource == 0)
                    {
                        rtpFrame.PacketSenderSynchronizationSource = DefaultLocalSynchronizationSource;
                    }

                    if (rtpFrame.FeedbackMessageType == TmmbrControlFrame.RegisteredFeedbackMessageType)
                    {
                        var tmmbrControlFrame = (TmmbrControlFrame)rawFrame;
                        tmmbrControlFrame.MediaSourceSynchronizationSource = 0;
                        foreach (var entry in tmmbrControlFrame.Entries)
                        {
                            var ssrcEntry = entry.SynchronizationSource;
                            var receiver = GetReceiver(ssrcEntry);
                            if (receiver == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding outbound TMMBR control frame with SSRC entry {0}. Unrecognized remote synchronization source.", ssrcEntry));
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                                break;
                            }
                        }
                    }
                    else if (rtpFrame.FeedbackMessageType == TmmbnControlFrame.RegisteredFeedbackMessageType)
                    {
                        var tmmbnControlFrame = (TmmbnControlFrame)rawFrame;
                        tmmbnControlFrame.MediaSourceSynchronizationSource = 0;
                        foreach (var entry in tmmbnControlFrame.Entries)
                        {
                            var ssrcEntry = entry.SynchronizationSource;
                            var receiver = GetReceiver(ssrcEntry);
                            if (receiver == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding outbound TMMBN control frame with SSRC entry {0}. Unrecognized remote synchronization source.", ssrcEntry));
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (rtpFrame.MediaSourceSynchronizationSource == 0)
                        {
                            rtpFrame.MediaSourceSynchronizationSource = SingleRemoteSynchronizationSource;
                        }

                        Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver = null;
                        long mediaSourceSynchronizationSource = rtpFrame.MediaSourceSynchronizationSource;
                        if (mediaSourceSynchronizationSource > 0)
                        {
                            receiver = GetReceiver(mediaSourceSynchronizationSource);
                        }

                        if (rtpFrame.FeedbackMessageType == GenericNackControlFrame.RegisteredFeedbackMessageType)
                        {
                            if (receiver == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding outbound generic NACK control frame for SSRC {0}. Unrecognized remote synchronization source.", mediaSourceSynchronizationSource));
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                            else if (!receiver.CanSendNack(NackIntervalTicks, rtcp.TransportSystemTimestamp))
                            {
                                if (_log.IsVerboseEnabled) { _log.Verbose(_LogScope, String.Format("Discarding outbound generic NACK control frame for SSRC {0}. Rate limit exceeded.", mediaSourceSynchronizationSource)); }
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                        }
                        else if (receiver == null)
                        {
                            _log.Warn(_LogScope, String.Format("Discarding outbound RTP control frame for SSRC {0} with feedback message type {1}. Unrecognized remote synchronization source.", mediaSourceSynchronizationSource, rtpFrame.FeedbackMessageType));
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                    }
                }
            }
        }

        private void ProcessInboundRtcp(InboundRtcp rtcp)
        {
            var tmmbnControlFrames = new MediaControlFrame[0];
            int lastTmmbnControlFrameIndex = 0;
            for (int c = 0; c < rtcp.Frames.Length; c++)
            {
                var rawFrame = rtcp.Frames[c];
                if(rawFrame.PayloadType == SRControlFrame.RegisteredPayloadType)
                {
                    var srFrame = (SRControlFrame)rawFrame;
                    var ssrc = srFrame.SynchronizationSource;
                    var receiver = GetReceiver(ssrc);
                    if (receiver != null)
                    {
                        receiver.ProcessSRControlFrame(srFrame, rtcp.TransportSystemTimestamp);
                    }
                    else
                    {
                        _log.Warn(_LogScope, String.Format("Discarding inbound SR control frame for SSRC {0}. Unrecognized remote synchronization source.", ssrc));
                    }
                    foreach (var reportBlock in srFrame.ReportBlocks)
                    {
                        var reportSsrc = reportBlock.SynchronizationSource;
                        var sender = GetSender(reportSsrc);
                        if (sender != null)
                        {
                            sender.ProcessReportBlock(reportBlock, rtcp.TransportSystemTimestamp);
                        }
                        else
                        {
                            _log.Warn(_LogScope, String.Format("Discarding inbound SR report block for the local sender with SSRC {0} from the remote receiver with SSRC {1}. Unrecognized local synchronization source.", reportSsrc, srFrame.SynchronizationSource));
                        }
                    }
                }
                else if(rawFrame.PayloadType == RRControlFrame.RegisteredPayloadType)
                {
                    var rrFrame = (RRControlFrame)rawFrame;
                    foreach (var reportBlock in rrFrame.ReportBlocks)
                    {
                        var ssrc = reportBlock.SynchronizationSource;
                        var sender = GetSender(ssrc);
                        if (sender != null)
                        {
                            sender.ProcessReportBlock(reportBlock, rtcp.TransportSystemTimestamp);
                        }
                        else
                        {
                            _log.Warn(_LogScope, String.Format("Discarding inbound RR report block for SSRC {0}. Unrecognized local synchronization source.", ssrc));
                        }
                    }
                }
                else if(rawFrame.PayloadType == PayloadSpecificControlFrame.RegisteredPayloadType)
                {
                    var psFrame = (PayloadSpecificControlFrame)rawFrame;
                    var mediaSourceSynchronizationSource = psFrame.MediaSourceSynchronizationSource;
                    var sender = GetSender(mediaSourceSynchronizationSource);

                    if (psFrame.FeedbackMessageType == PliControlFrame.RegisteredFeedbackMessageType)
                    {
                        if (sender == null)
                        {
                            _log.Warn(_LogScope, String.Format("Discarding inbound PLI control frame for SSRC {0}. Unrecognized local synchronization source.", mediaSourceSynchronizationSource));
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                        else if (sender.CanReceivePli(PliIntervalTicks, rtcp.TransportSystemTimestamp))
                        {
                            if (_log.IsDebugEnabled) { _log.Debug(_LogScope, String.Format("Receiving PLI control frame for SSRC {0}.", mediaSourceSynchronizationSource)); }
                        }
                        else
                        {
                            if (_log.IsVerboseEnabled) { _log.Verbose(_LogScope, String.Format("Discarding inbound PLI control frame for SSRC {0}. Rate limit exceeded.", mediaSourceSynchronizationSource)); }
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                    }
                    else if(psFrame.FeedbackMessageType == FirControlFrame.RegisteredFeedbackMessageType)
                    {
                        var firFrame = (FirControlFrame)psFrame;
                        var sequenceNumber = firFrame.Entry.SequenceNumber;

                        if (sender == null)
                        {
                            _log.Warn(String.Format("Discarding inbound FIR control frame for SSRC {0}. Unrecognized local synchronization source.", mediaSourceSynchronizationSource));
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                        else if (sender.CanReceiveFir(sequenceNumber))
                        {
                            if (_log.IsDebugEnabled) { _log.Debug(_LogScope, String.Format("Receiving FIR control frame for SSRC {0} with sequence number {1}.", mediaSourceSynchronizationSource, sequenceNumber)); }
                        }
                        else
                        {
                            if (_log.IsVerboseEnabled) { _log.Verbose(_LogScope, String.Format("Discarding inbound FIR control frame for SSRC {0} with sequence number {1}. Rate limit exceeded.", mediaSourceSynchronizationSource, sequenceNumber)); }
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                    } 
                    else if (psFrame.FeedbackMessageType == LrrControlFrame.RegisteredFeedbackMessageType)
                    {
                        var lrrFrame = (LrrControlFrame)psFrame;
                        var sequenceNumber = lrrFrame.Entry.SequenceNumber;

                        if (sender == null)
                        {
                            _log.Warn(String.Format("Discarding inbound LRR control frame for SSRC {0}. Unrecognized local synchronization source.", mediaSourceSynchronizationSource));
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                        else if (sender.CanReceiveLrr(sequenceNumber))
                        {
                            if (_log.IsDebugEnabled) { _log.Debug(_LogScope, String.Format("Receiving LRR control frame for SSRC {0} with sequence number {1}.", mediaSourceSynchronizationSource, sequenceNumber)); }
                        }
                        else
                        {
                            if (_log.IsVerboseEnabled) { _log.Verbose(_LogScope, String.Format("Discarding inbound LRR control frame for SSRC {0} with sequence number {1}. Rate limit exceeded.", mediaSourceSynchronizationSource, sequenceNumber)); }
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                    }
                    else if (psFrame.FeedbackMessageType == RembControlFrame.RegisteredFeedbackMessageType)
                    {
                        var rembFrame = (RembControlFrame)psFrame;
                        _RequestedOutboundBitrate = (int)(rembFrame.Bitrate / 1000);
                    }
                    else if (sender == null)
                    {
                        _log.Warn(_LogScope, String.Format("Discarding inbound payload-specific control frame for SSRC {0} with feedback message type {1}. Unrecognized local synchronization source.", mediaSourceSynchronizationSource, psFrame.FeedbackMessageType));
                    }
                }
                else if (rawFrame.PayloadType == RtpControlFrame.RegisteredPayloadType)
                {
                    var rtpFrame = (RtpControlFrame)rawFrame;
                    if (rtpFrame.FeedbackMessageType == TmmbrControlFrame.RegisteredFeedbackMessageType)
                    {
                        var tmmbrControlFrame = (TmmbrControlFrame)rawFrame;
                        foreach (var entry in tmmbrControlFrame.Entries)
                        {
                            var ssrcEntry = entry.SynchronizationSource;
                            var sender = GetSender(ssrcEntry);
                            if (sender == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding inbound TMMBR control frame entry for SSRC {0}. Unrecognized local synchronization source.", ssrcEntry));
                            }
                            else
                            {
                                // propagate TMMBR to application
                                tmmbnControlFrames = MediaControlFrame.AddControlFrame(tmmbnControlFrames, new TmmbrControlFrame(entry)
                                {
                                    PacketSenderSynchronizationSource = tmmbrControlFrame.PacketSenderSynchronizationSource
                                }, lastTmmbnControlFrameIndex++);
                            }
                        }
                        rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                    }
                    else if (rtpFrame.FeedbackMessageType == TmmbnControlFrame.RegisteredFeedbackMessageType)
                    {
                        var tmmbnControlFrame = (TmmbnControlFrame)rawFrame;
                        foreach (var entry in tmmbnControlFrame.Entries)
                        {
                            var ssrcEntry = entry.SynchronizationSource;
                            var sender = GetSender(ssrcEntry);
                            if (sender == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding inbound TMMBN control frame entry for SSRC {0}. Unrecognized local synchronization source.", ssrcEntry));
                            }
                            else
                            {
                                // propagate TMMBN to application
                                tmmbnControlFrames = MediaControlFrame.AddControlFrame(tmmbnControlFrames, new TmmbnControlFrame(entry)
                                {
                                    PacketSenderSynchronizationSource = tmmbnControlFrame.PacketSenderSynchronizationSource
                                }, lastTmmbnControlFrameIndex++);
                            }
                        }
                        rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                    }
                    else
                    {
                        var mediaSourceSynchronizationSource = rtpFrame.MediaSourceSynchronizationSource;
                        var sender = GetSender(mediaSourceSynchronizationSource);

                        if (rtpFrame.FeedbackMessageType == GenericNackControlFrame.RegisteredFeedbackMessageType)
                        {
                            if (sender == null)
                            {
                                _log.Warn(_LogScope, String.Format("Discarding inbound generic NACK control frame for SSRC {0}. Unrecognized local synchronization source.", mediaSourceSynchronizationSource));
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                            }
                            else
                            {
                                sender.ProcessGenericNackControlFrame((GenericNackControlFrame)rtpFrame);                                
                            }
                        }
                        else if (sender == null)
                        {
                            _log.Warn(_LogScope, String.Format("Discarding inbound RTP control frame for SSRC {0} with feedback message type {1}. Unrecognized local synchronization source.", mediaSourceSynchronizationSource, rtpFrame.FeedbackMessageType));
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, c--);
                        }
                    }
                }
            }

            // add generated TMMBR/TMMBN frames
            if (tmmbnControlFrames.Length > 0)
            {
                rtcp.Frames = MediaControlFrame.AddControlFrames(rtcp.Frames, tmmbnControlFrames, rtcp.Frames.Length);
            }
        }

        // PLI is specified to be minimum of RTT.
        // "A PLI is likely to result in the better error concealment of the
        // picture compared to FIR, and therefore PLI is recommended over FIR.  If
        // responsiveness to the loss of a picture is important, PLI MUST be
        // preferred over SIP INFO. A PLI MAY still be used when responsiveness is
        // not required, but the use MUST be rate limited."
        // https://tools.ietf.org/html/rfc5104#section-3.5.1
        /// <summary>
        /// The PLI interval in ticks.
        /// </summary>
        private int PliIntervalTicks
        {
            get
            {
                var roundTripTime = RoundTripTime;
                if (roundTripTime >= 0)
                {
                    return (2 * roundTripTime) * Constants.TicksPerMillisecond;
                }
                return (1000 * Constants.TicksPerMillisecond);
            }
        }

        private int NackIntervalTicks
        {
            get
            {
                var roundTripTime = RoundTripTime;
                if (roundTripTime >= 0)
                {
                    return (2 * roundTripTime) * Constants.TicksPerMillisecond;
                }
                return (1000 * Constants.TicksPerMillisecond);
            }
        }

        // CCM exchanges should be periodic and rate limited to once per RTT.
        // "After the FIR request is received by the media sender and honored, there is a
        // period of time in which new FIR requests from the same receiver are
        // pointless, because the media sender will send a complete picture in
        // response to the first request.  However, upon the expiration of some
        // time period, a new FIR request from the same receiver makes sense.
        // This period SHOULD be a value larger than that of one round-trip time,
        // after which any earlier lost FIR request or the updated picture
        // conveying the wanted information may be expected to arrive at the media
        // sender."
        // https://tools.ietf.org/html/rfc5104#section-4.3.1.1.2
        /// <summary>
        /// The CCM interval in ticks.
        /// </summary>
        private int CcmIntervalTicks
        {
            get
            {
                var roundTripTime = RoundTripTime;
                if (roundTripTime >= 0)
                {
                    return roundTripTime * Constants.TicksPerMillisecond;
                }
                return (500 * Constants.TicksPerMillisecond);
            }
        }
        private int CcmIncrementIntervalTicks
        {
            get
            {
                return CcmIntervalTicks * 2;
            }
        }

        // https://tools.ietf.org/html/rfc3550#section-6.2
        /// <summary>
        /// The report interval in ticks.
        /// </summary>
        private int ReportIntervalTicks
        {
            get
            {
                return 5 * Constants.TicksPerSecond; // 5 seconds
            }
        }

        private int RembIntervalTicks
        {
            get
            {
                return 1 * Constants.TicksPerSecond;
            }
        }

        private void SendReport(long frameSystemTimestamp)
        {
            try
            {
                if (!DisableAutomaticReports)
                {
                    SendControlFrames(new MediaControlFrame[0], frameSystemTimestamp);
                }
            }
            catch (Exception ex)
            {
                _log.Error(_LogScope, "Could not send SR/RR control frame.", ex);
            }
        }

        private bool HasUnreportedLoss()
        {
            foreach (var receiver in Receivers)
            {
                if (receiver.HasUnreportedLoss())
                {
                    return true;
                }
            }
            return false;
        }

        private ReportControlFrame[] GetReportControlFrames(long transportSystemTimestamp, long frameSystemTimestamp)
        {
            var reportBlocks = new List<ReportBlock>();
            foreach (var receiver in Receivers)
            {
                // create report blocks based on registered receivers
                var reportBlock = receiver.GetReportBlock(transportSystemTimestamp);
                if (reportBlock != null)
                {
                    reportBlocks.Add(reportBlock);
                }
            }

            // create control frames
            var reportControlFrames = new List<ReportControlFrame>();
            foreach (var sender in Senders)
            {
                // attach remaining report blocks to first control frame
                // this recognizes that the message doesn't need to match to the receiver
                var srControlFrame = sender.GetSRControlFrame(reportBlocks.ToArray(), frameSystemTimestamp);
                if (srControlFrame != null)
                {
                    reportControlFrames.Add(srControlFrame);
                    reportBlocks.Clear();
                }
            }
            if (_log.IsVerboseEnabled && reportControlFrames.Count > 0)
            {
                var ssrcs = new string[reportControlFrames.Count];
                int index = 0;
                foreach (var frame in reportControlFrames)
                {
                    ssrcs[index++] = frame.SynchronizationSource.ToString();
                }
                _log.Verbose(_LogScope, String.Format("Generated SR control frame(s) for SSRCs {0} with {1} report block(s).", String.Join("/", ssrcs), reportControlFrames[0].ReportBlocks.Length));
            }

            // if no control frames, generate receive report
            if (reportControlFrames.Count == 0)
            {
                var senderSynchronizationSource = FirstLocalSynchronizationSource;
                if (senderSynchronizationSource == 0)
                {
                    senderSynchronizationSource = DefaultLocalSynchronizationSource;
                }
                reportControlFrames.Add(new RRControlFrame(reportBlocks.ToArray())
                {
                    SynchronizationSource = senderSynchronizationSource
                });
                if (_log.IsVerboseEnabled)
                {
                    if (senderSynchronizationSource == DefaultLocalSynchronizationSource)
                    {
                        _log.Verbose(_LogScope, String.Format("Generated RR control frame for default SSRC {0} with {1} report block(s).", senderSynchronizationSource, reportBlocks.Count));
                    }
                    else
                    {
                        _log.Verbose(_LogScope, String.Format("Generated RR control frame for first SSRC {0} with {1} report block(s).", senderSynchronizationSource, reportBlocks.Count));
                    }
                }
            }

            return reportControlFrames.ToArray();
        }
	
        public string Mid { get; set; }

        public bool IncludeMidSdes { get; set; }

        public SdesControlFrame GetSdesControlFrame()
        {
            var sdesChunks = new List<SdesChunk>();

            // create chunk containing SDES items
            foreach (var sender in Senders)
            {
                var mid = IncludeMidSdes ? Mid : null;
                sdesChunks.Add(sender.GetSdesChunk(mid));
            }

            // If no chunks (so no ssr sources), send a chunk with the default ssrc.
            if (sdesChunks.Count == 0)
            {
                sdesChunks.Add(GetDefaultSdesChunk());
            }

            return new SdesControlFrame(sdesChunks.ToArray());
        }

        private SdesChunk GetDefaultSdesChunk()
        {
            // determine sync source to report on. use receive-only, send-only, or inactive sync source placeholder.
            var senderSynchronizationSource = FirstLocalSynchronizationSource;
            if (senderSynchronizationSource == 0)
            {
                senderSynchronizationSource = DefaultLocalSynchronizationSource;
            }

            // Add CNAME item.
            var items = new List<SdesItem>();
            items.Add(new SdesItem((int)SdesItemType.CanonicalName, Parameters.CanonicalName));

            // Add MID item, if it is not null.
            var mid = IncludeMidSdes ? Mid : null;
            if (mid != null)
            {
                items.Add(new SdesItem((int)SdesItemType.Mid, mid));
            }

            return new SdesChunk(senderSynchronizationSource, items.ToArray());
        }

        private RembControlFrame GetRembControlFrame()
        {
            // only need receiver direction for REMB, per spec, "...using RTCP receiver reports."
            if (Direction == StreamDirection.SendOnly || Direction == StreamDirection.Inactive)
            {
                return null;
            }

            // Get receiver SSRCs.
            var receivers = Receivers;
            var remoteSynchronizationSources = new List<long>();
            foreach (var receiver in receivers)
            {
                var remoteSynchronizationSource = receiver.RemoteSynchronizationSource;
                if (remoteSynchronizationSource != -1)
                {
                    remoteSynchronizationSources.Add(remoteSynchronizationSource);
                }
            }

            // no REMB to send if no active receivers
            if (remoteSynchronizationSources.Count == 0)
            {
                return null;
            }
            else if (SimulcastMode == SimulcastMode.Disabled || receivers.Length == 1)
            {
                // no simulcast, or single-stream simulcast, in which case the loss-
                // based bandwidth estimate represents the total bitrate for the stream.
                var bitrate = InboundBandwidthEstimate;
                if (bitrate == -1)
                {
                    return null;
                }

                _RequestedInboundBitrate = bitrate;

                return new RembControlFrame((long)bitrate * 1000, Utility.ToLongArray(remoteSynchronizationSources));
            }
            else
            {
                // with simulcast, the initial loss-based bandwidth estimate
                // represents the maximum bitrate for a single stream. this estimate
                // is thus multiplied by some #, with an idea that one of the
                // receivers will eventually support the corresponding stream.
                var bitrate = InitialInboundBandwidthEstimate;
                if (bitrate == -1)
                {
                    return null;
                }
                bitrate *= 1.5;

                _RequestedInboundBitrate = bitrate;

                return new RembControlFrame(((long)bitrate * 1000), Utility.ToLongArray(remoteSynchronizationSources));
            }
        }

        #endregion

        #region Template Methods

        public abstract TFrame[] CreateFrameArray(int size);

        public abstract TFrame CreateFrame(RtpPacketHeader header, DataBuffer payload, TFormat format);

        #endregion
    }
}
