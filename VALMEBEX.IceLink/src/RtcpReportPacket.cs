namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a Receiver Report (RR) or Sender Report (SR) packet.
    /// </summary>
    public abstract class RTCPReportPacket : RTCPPacket
    {
        #region Constructors

        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.RTCPReportPacket class.
        /// </summary>
        protected RTCPReportPacket()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the SSRC (Synchronization Source) for the report.
        /// </summary>
        public long SynchronizationSource
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a single report block. Getting returns the first of the ReportBlocks;
        /// setting replaces the ReportBlocks with an array holding only the given block.
        /// </summary>
        public RTCPReportBlock ReportBlock
        {
            get
            {
                // Read once into a local so the null check and indexing see the same array.
                RTCPReportBlock[] reportBlocks = ReportBlocks;
                if (reportBlocks != null && reportBlocks.Length > 0)
                {
                    return reportBlocks[0];
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    // Setting null clears every block, not just the first.
                    ReportBlocks = null;
                }
                else
                {
                    ReportBlocks = new RTCPReportBlock[] { value };
                }
            }
        }

        /// <summary>
        /// Gets or sets the collection of report blocks.
        /// </summary>
        public RTCPReportBlock[] ReportBlocks
        {
            get;
            set;
        }

        #endregion
    }
}
