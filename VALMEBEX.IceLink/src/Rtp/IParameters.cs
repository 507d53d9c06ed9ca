/*
 * Declares per-session RTP stream bookkeeping: a canonical name, local and remote synchronization
 * sources, and local contributing sources. Each synchronization source is paired with an RTP
 * stream id, a repaired stream id and an initial bandwidth estimate. The array properties expose
 * these lists, and the methods query, add, update or remove entries. The repaired-id getters and
 * the bandwidth getters and updaters each have two overloads, one keyed by the numeric source and
 * one by the stream id string.
 */
namespace VALMEBEX.IceLink.Rtp
{
    internal interface IParameters
    {
        string CanonicalName { get; }

        /// <summary>
        /// Sources are held as long so the full unsigned 32-bit identifier range, up to 4294967295,
        /// fits without turning negative as it would in int.
        /// </summary>
        long[] RemoteSynchronizationSources { get; }

        string[] RemoteRtpStreamIds { get; }

        string[] RemoteRepairedRtpStreamIds { get; }

        int[] InitialReceiveBandwidthEstimates { get; }

        long[] LocalSynchronizationSources { get; }

        string[] LocalRtpStreamIds { get; }

        string[] LocalRepairedRtpStreamIds { get; }

        long[] LocalContributingSources { get; }

        int[] InitialSendBandwidthEstimates { get; }

        string GetRemoteRepairedRtpStreamId(long remoteSynchronizationSource);

        string GetLocalRepairedRtpStreamId(long localSynchronizationSource);

        string GetRemoteRepairedRtpStreamId(string remoteRtpStreamId);

        string GetLocalRepairedRtpStreamId(string localRtpStreamId);

        int GetInitialReceiveBandwidthEstimate(long remoteSynchronizationSource);

        int GetInitialSendBandwidthEstimate(long localSynchronizationSource);

        int GetInitialReceiveBandwidthEstimate(string remoteRtpStreamId);

        int GetInitialSendBandwidthEstimate(string localRtpStreamId);

        bool HasRemoteSynchronizationSource(long remoteSynchronizationSource);

        bool HasRemoteRtpStreamId(string remoteRtpStreamId);

        bool HasRemoteRepairedRtpStreamId(string remoteRepairedRtpStreamId);

        bool HasLocalSynchronizationSource(long localSynchronizationSource);

        bool HasLocalRtpStreamId(string localRtpStreamId);

        bool HasLocalRepairedRtpStreamId(string localRepairedRtpStreamId);

        bool HasLocalContributingSource(long localContributingSource);

        /// <summary>
        /// Registers a remote source with its stream id, repaired stream id and starting estimate
        /// in one call. The estimate is changed later through the estimate update methods, because
        /// UpdateRemoteSynchronizationSource takes the ids alone.
        /// </summary>
        bool AddRemoteSynchronizationSource(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId, int initialReceiveBandwidthEstimate);

        bool AddLocalSynchronizationSource(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate);

        bool AddLocalContributingSource(long localContributingSource);

        bool UpdateInitialReceiveBandwidthEstimate(long remoteSynchronizationSource, int initialReceiveBandwidthEstimate);
        
        bool UpdateInitialSendBandwidthEstimate(long localSynchronizationSource, int initialSendBandwidthEstimate);

        bool UpdateInitialReceiveBandwidthEstimate(string remoteRtpStreamId, int initialReceiveBandwidthEstimate);

        bool UpdateInitialSendBandwidthEstimate(string localRtpStreamId, int initialSendBandwidthEstimate);
        
        bool UpdateRemoteSynchronizationSource(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId);

        bool UpdateLocalSynchronizationSource(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId);

        bool RemoveRemoteSynchronizationSource(long remoteSynchronizationSource);

        bool RemoveLocalSynchronizationSource(long localSynchronizationSource);

        bool RemoveLocalContributingSource(long localContributingSource);

        /// <summary>
        /// Has the same signature as the method on IFormatParameters, so a class implementing both
        /// interfaces satisfies both with one public method.
        /// </summary>
        bool HasNegotiatedPayloadType(int payloadType);
    }
}
