using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// An abstraction of a DTLS/ICE transport with a single SCTP association.
	/// </summary>
	internal class CoreTransport
    {
        #region Variables

        /// <summary>
        /// This lock is shared with the owning connection and passed on to complementary transports
        /// and their DTLS transports.
        /// </summary>
        private readonly object _Lock;
        private readonly string _ConnectionId;
        private readonly Scheduler _Scheduler;

        #endregion

        #region Properties

        /// <summary>
        /// The id of the core transport.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets the max send buffer size.
        /// </summary>
        public Int32 SendBufferSize
        {
            get
            {
                // Both buffer sizes come from the gatherer, so Gatherer must be non-null when they
                // are read.
                return Gatherer.SendBufferSize;
            }
        }

        /// <summary>
        /// Gets the max receive buffer size.
        /// </summary>
        public Int32 ReceiveBufferSize
        {
            get
            {
                return Gatherer.ReceiveBufferSize;
            }
        }

        /// <summary>
        /// Gets the <see cref="Ice.Gatherer"/> used inside this core transport.
        /// </summary>
        public Ice.Gatherer Gatherer { get; private set; }

        /// <summary>
        /// Gets the <see cref="Ice.Transport"/> used inside this core transport.
        /// </summary>
        public Ice.Transport IceTransport { get; private set; }

        /// <summary>
        /// Gets the <see cref="Dtls.Transport"/> used inside this core transport.
        /// </summary>
        public Dtls.Transport DtlsTransport { get; private set; }

        /// <summary>
        /// Gets the <see cref="BundleTransport"/> used inside this core transport.
        /// </summary>
        public BundleTransport BundleTransport { get; private set; }

        #endregion

        #region RemoveDtlsTransport

        /// <summary>
        /// Remove the DTLS transport from a core transport.
        /// </summary>
        public void RemoveDtlsTransport()
        {
            // Only the reference is cleared. The BundleTransport may still hold its own DTLS
            // reference.
            DtlsTransport = null;
        }

        #endregion

        #region GetStats

        /// <summary>
        /// Gets an accurate set of core transport stats.
        /// </summary>
        /// <returns>The stats.</returns>
        public TransportStats GetStats()
        {
            // Each call builds a new snapshot stamped in UTC. DTLS stats are applied first and ICE
            // stats second, so ICE values win where both set the same field.
            TransportStats stats = new TransportStats
            {
                Id = Id,
                Timestamp = DateTime.UtcNow
            };
            if (DtlsTransport != null)
            {
                DtlsTransport.UpdateStats(stats);
            }
            if (IceTransport != null)
            {
                IceTransport.UpdateStats(stats);
            }
            return stats;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new core transport.
        /// </summary>
        /// <param name="lockObject">The shared lock object.</param>
        /// <param name="connectionId">The connection id used in creation.</param>
        /// <param name="scheduler">The scheduler.</param>
        /// <param name="gatherer">The gatherer.</param>
        /// <param name="iceTransport">The ICE transport.</param>
        /// <param name="dtlsTransport">The DTLS transport.</param>
        /// <param name="bundleTransport">The bundle transport.</param>
        public CoreTransport(object lockObject, string connectionId, Scheduler scheduler, Ice.Gatherer gatherer, Ice.Transport iceTransport, Dtls.Transport dtlsTransport, BundleTransport bundleTransport)
        {
            // The id is random per instance, so a complementary transport never shares the id of
            // its reference.
            Id = Utility.GenerateId();

            _Lock = lockObject;
            _ConnectionId = connectionId;
            _Scheduler = scheduler;
            Gatherer = gatherer;
            IceTransport = iceTransport;
            DtlsTransport = dtlsTransport;
            BundleTransport = bundleTransport;
        }

        #endregion

        #region Methods
        
        /// <summary>
        /// Creates a complementary (RTCP) instance of a core transport, including a DTLS transport
        /// built with the given settings. If the reference core transport is not in the new state,
        /// an exception is thrown.
        /// </summary>
        /// <param name="certificates">The DTLS certificates.</param>
        /// <param name="cipherSuites">The DTLS cipher suites.</param>
        /// <param name="serverMinVersion">The minimum DTLS server version.</param>
        /// <param name="serverMaxVersion">The maximum DTLS server version.</param>
        /// <param name="clientVersion">The DTLS client version.</param>
        /// <param name="preferredRole">The preferred DTLS role.</param>
        /// <returns>The complementary core transport.</returns>
        public CoreTransport CreateComplementaryCoreTransport(DtlsCertificate[] certificates, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion serverMinVersion, DtlsProtocolVersion serverMaxVersion, DtlsProtocolVersion clientVersion, DtlsRole preferredRole)
        {
            try
            {
                // The RTCP pair is created first, then DTLS is attached to both the new core
                // transport and its bundle transport so they share one instance.
                CoreTransport coreTransport = CreateComplementaryCoreTransport();
                coreTransport.DtlsTransport = new Dtls.Transport(_Lock, _ConnectionId, coreTransport.IceTransport, certificates, cipherSuites, serverMinVersion, serverMaxVersion, clientVersion, preferredRole);
                coreTransport.BundleTransport.DtlsTransport = coreTransport.DtlsTransport;
                return coreTransport;
            }
            catch (Exception ex)
            {
                // Rewrapping keeps only the message. The inner exception and its stack are not
                // carried over.
                throw new Exception(String.Format("Could not create Complementary (RTCP) Core Transport: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Creates a complementary (RTCP) instance of a core transport without a DTLS transport.
        /// If the reference core transport is not in the new state, an exception is thrown.
        /// </summary>
        /// <returns>The complementary core transport.</returns>
        public CoreTransport CreateComplementaryCoreTransport()
        {
            // RTCP gatherers can be derived only before gathering starts. Once the reference has
            // left New, this throws.
            if (Gatherer.State != IceGatheringState.New)
            {
                throw new Exception("IceLink: complementary core transport for non-multiplexing cases can only be created when reference core transport is in the new state.");
            }

            try
            {
                Ice.Gatherer gatherer = Gatherer.CreateRtcpGatherer();
                Ice.Transport iceTransport = IceTransport.CreateRtcpTransport();
                // No DTLS transport yet. The overload that takes DTLS settings fills it in
                // afterwards.
                BundleTransport bundleTransport = new BundleTransport(iceTransport, null, BundleTransport.HexDump);
                return new CoreTransport(_Lock, _ConnectionId, _Scheduler, gatherer, iceTransport, null, bundleTransport);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Could not create Complementary (RTCP) Core Transport: {0}", ex.Message));
            }
        }

        #endregion
    }
}
