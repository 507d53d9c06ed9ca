/*
 * Declares the named states, policies and kinds used across the library, grouped by namespace: the
 * core API, BZip2 decompression, DTLS, DTMF, FEC, ICE, reliable data channels and RTP. The enums
 * carry no behaviour. Almost every member is numbered from 1, so a field whose value is still zero
 * matches no named member. Several enums share a name across namespaces but use different
 * numbering, so their values must not be cast from one to another.
 */
namespace VALMEBEX.IceLink {
    public enum IceConnectionState {
        New = 1,
        Checking = 2,
        Connected = 3,
        Completed = 4,
        Failed = 5,
        Disconnected = 6,
        Closed = 7,
    }
    public enum IceGatherPolicy {
        All = 1,
        NoHost = 2,
        Relay = 3,
    }
    public enum IceGatheringState {
        New = 1,
        Gathering = 2,
        Complete = 3,
        Closing = 4,
        Closed = 5,
        Failed = 6,
    }
    public enum IcePolicy {
        Required = 1,
        Disabled = 2,
        Negotiated = 3,
    }
    public enum IceRole {
        Controlling = 1,
        Controlled = 2,
    }
    /// <summary>
    /// LocalMediaState has the same names and numbers as MediaSourceState, so a cast between the
    /// two keeps the name. MediaPipeState and MediaSinkState match each other in the same way.
    /// </summary>
    public enum LocalMediaState {
        New = 1,
        Starting = 2,
        Started = 3,
        Stopping = 4,
        Stopped = 5,
        Destroying = 6,
        Destroyed = 7,
    }
    public enum MacType {
        HmacMd5 = 1,
        HmacSha1 = 2,
        HmacSha256 = 3,
    }
    internal enum MediaHeaderExtensionPolicy {
        Negotiated = 1,
        Disabled = 2,
    }
    public enum MediaPipeState {
        Initialized = 1,
        Destroying = 2,
        Destroyed = 3,
    }
    public enum MediaSinkState {
        Initialized = 1,
        Destroying = 2,
        Destroyed = 3,
    }
    public enum MediaSourceState {
        New = 1,
        Starting = 2,
        Started = 3,
        Stopping = 4,
        Stopped = 5,
        Destroying = 6,
        Destroyed = 7,
    }
    internal enum MediaTransportState {
        /// <summary>
        /// Numeric order here does not follow the lifecycle. Started is 2 while Starting is 3, and
        /// Stopped comes before Stopping. Comparing values with &lt; or &gt; therefore does not
        /// show how far a transport has progressed.
        /// </summary>
        New = 1,
        Started = 2,
        Starting = 3,
        Stopped = 4,
        Stopping = 5,
        Failed = 6,
    }
    public enum MultiplexPolicy {
        Negotiated = 1,
        Required = 2,
        Disabled = 3,
    }
    public enum NackPliPolicy {
        Disabled = 1,
        Negotiated = 2,
    }
    public enum NackPolicy {
        Disabled = 1,
        Negotiated = 2,
    }
    public enum NetworkType {
        Unknown = 1,
        Wired = 2,
        Wireless = 3,
        Cellular = 4,
        Vpn = 5,
    }
    public enum OperatingSystem {
        Unknown = 1,
        Windows = 2,
        Android = 3,
        MacOS = 4,
        IOS = 5,
        Linux = 6,
        TvOS = 7,
        WatchOS = 8,
    }
    public enum ProcessFramePolicy {
        Synchronous = 1,
        Asynchronous = 2,
    }
    public enum ProtocolType {
        Udp = 1,
        Tcp = 2,
        Tls = 3,
        Unknown = 4,
    }
    public enum RedFecPolicy {
        Disabled = 1,
        Negotiated = 2,
    }
    public enum RembPolicy {
        Disabled = 1,
        Negotiated = 2,
    }
    internal enum RemoteMultiplexing {
        Unknown = 1,
        Unsupported = 2,
        Supported = 3,
    }
    public enum SdesPolicy {
        /// <summary>
        /// Numbering starts at 2, so neither 0 nor 1 names a member, and Enum.IsDefined returns
        /// false for them.
        /// </summary>
        Negotiated = 2,
        Disabled = 3,
    }
    public enum SessionDescriptionType {
        Offer = 1,
        Answer = 2,
    }
    public enum SignallingState {
        New = 1,
        HaveLocalOffer = 2,
        HaveRemoteOffer = 3,
        Stable = 4,
    }
    public enum SimulcastMode {
        Disabled = 1,
        SynchronizationSource = 2,
        RtpStreamId = 3,
    }
    public enum SourceLanguage {
        CSharp = 1,
        Java = 2,
        ObjectiveC = 3,
        TypeScript = 4,
    }
    internal enum StatControlFrameType {
        FrameDecoded = 1,
    }
    public enum StreamDirection {
        /// <summary>
        /// Unset sits outside the four directions that an SDP media section can declare, and marks
        /// that no direction has been chosen.
        /// </summary>
        SendReceive = 1,
        SendOnly = 2,
        ReceiveOnly = 3,
        Inactive = 4,
        Unset = 5,
    }
    public enum StreamState {
        New = 1,
        Initializing = 2,
        Connecting = 3,
        Connected = 4,
        Failing = 5,
        Failed = 6,
        Closing = 7,
        Closed = 8,
    }
    public enum StreamType {
        Audio = 1,
        Video = 2,
        Application = 3,
        Message = 4,
        Text = 5,
        /// <summary>
        /// Names that the WebRTC streams use for a data-channel stream; it is negotiated as an
        /// "application" media section.
        /// </summary>
        DataChannel = Application,
        /// <summary>
        /// Data and DataChannel are aliases with the same value 3 as Application. A switch can take
        /// only one case label among the three, and ToString on 3 may return any of the names.
        /// </summary>
        Data = Application,
    }
    internal enum TransportType {
        Gatherer = 1,
        IceTransport = 2,
        DtlsTransport = 3,
        SctpTransport = 4,
        ReliableDataTransport = 5,
        SrtpTransport = 6,
        Unset = 7,
        MediaTransport = 8,
    }
    public enum TrickleIcePolicy {
        NotSupported = 1,
        FullTrickle = 2,
        HalfTrickle = 3,
    }
    public enum TurnAuthOperation {
        /// <summary>
        /// Each member names one of the four TURN request methods.
        /// </summary>
        Allocate = 1,
        CreatePermission = 2,
        Refresh = 3,
        ChannelBind = 4,
    }
    public enum VideoDegradationPreference {
        Automatic = 1,
        Balanced = 2,
        FrameRate = 3,
        Resolution = 4,
    }
    public enum VideoType {
        Unknown = 1,
        Camera = 2,
        Screen = 3,
    }
    internal enum VirtualNatMode {
        FullCone = 1,
        AddressRestrictedCone = 2,
        PortRestrictedCone = 3,
        Symmetric = 4,
    }
}

namespace VALMEBEX.IceLink.BZip2 {
    internal enum DecompressorState {
        EOF = 1,
        START_BLOCK = 2,
        RAND_PART_A = 3,
        RAND_PART_B = 4,
        RAND_PART_C = 5,
        NO_RAND_PART_A = 6,
        NO_RAND_PART_B = 7,
        NO_RAND_PART_C = 8,
    }
}

namespace VALMEBEX.IceLink.Dtls {
    /// <summary>
    /// Here Closed is 4 and Failed is 5, but the Ice and Reliable TransportState enums put other
    /// members at those numbers.
    /// </summary>
    internal enum TransportState {
        New = 1,
        Connecting = 2,
        Connected = 3,
        Closed = 4,
        Failed = 5,
    }
}

namespace VALMEBEX.IceLink.Dtmf {
    public enum Mode {
        Augment = 1,
        Replace = 2,
    }
}

namespace VALMEBEX.IceLink.Fec {
    internal enum ProtectionMode {
        NoOverlap = 1,
        Overlap = 2,
        BiasFirstPacket = 3,
    }
}

namespace VALMEBEX.IceLink.Ice {
    internal enum Component {
        /// <summary>
        /// The values match the standard ICE component IDs, where 1 is RTP and 2 is RTCP.
        /// </summary>
        Rtp = 1,
        Rtcp = 2,
    }
    internal enum KeepAlivePolicy {
        All = 1,
        ActiveOnly = 2,
    }
    internal enum LocalCandidateState {
        Ready = 1,
        Closed = 2,
        Failed = 3,
    }
    internal enum LocalRelayedCandidateState {
        Allocated = 1,
        Refreshing = 2,
        Closing = 3,
        Closed = 4,
        Failed = 5,
    }
    internal enum TransportState {
        /// <summary>
        /// Unlike the Dtls and Reliable TransportState enums, this one has Disconnected, at 4, so
        /// Closed and Failed shift to 5 and 6.
        /// </summary>
        New = 1,
        Checking = 2,
        Connected = 3,
        Disconnected = 4,
        Closed = 5,
        Failed = 6,
    }
}

namespace VALMEBEX.IceLink.Reliable {
    internal enum ChannelState {
        New = 1,
        Opening = 2,
        Open = 3,
        Closing = 4,
        Closed = 5,
        Failed = 6,
    }
    internal enum ChannelType {
        /// <summary>
        /// The six kinds come in adjacent pairs, an ordered member followed by its Unordered
        /// counterpart.
        /// </summary>
        Reliable = 1,
        ReliableUnordered = 2,
        PartialReliableREXMIT = 3,
        PartialReliableREXMITUnordered = 4,
        PartialReliableTimed = 5,
        PartialReliableTimedUnordered = 6,
    }
    internal enum SctpPayloadProtocolIdentifier {
        /// <summary>
        /// The numbers are the registered SCTP payload protocol identifiers for WebRTC data
        /// channels, so they must keep these exact values. 52, 54 and 55 have no member.
        /// </summary>
        WebRtcDcep = 50,
        WebRtcString = 51,
        WebRtcBinary = 53,
        WebRtcEmptyString = 56,
        WebRtcEmptyBinary = 57,
    }
    internal enum SctpProtocol {
        RtcDataChannelSctpProtocol = 1,
    }
    internal enum TransportState {
        New = 1,
        Opening = 2,
        Connected = 3,
        Closing = 4,
        Closed = 5,
        Failed = 6,
    }
}

namespace VALMEBEX.IceLink.Rtp {
    internal enum HeaderExtensionForm {
        /// <summary>
        /// OneByte and TwoByte name the two RTP header extension layouts, which differ in the width
        /// of each element's ID and length fields.
        /// </summary>
        OneByte = 1,
        TwoByte = 2,
    }
    internal enum HeaderExtensionType {
        AbsSendTime = 1,
        SdesRtpStreamId = 2,
        SdesRepairedRtpStreamId = 3,
        SdesMid = 4,
        /// <summary>
        /// Unknown is set to 16, which leaves 5 to 15 unnamed. A new known type can take a value
        /// there without moving Unknown.
        /// </summary>
        Unknown = 16,
    }
}
