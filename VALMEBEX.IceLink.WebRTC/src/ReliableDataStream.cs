using System;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Reliable data channels can be used to send string messages between peers.
    /// </summary>
    /// <example>
    /// <code source="..\..\..\Desktop\Desktop\Examples\ReliableDataStream.cs" />
    /// </example>
    public class ReliableDataStream : BaseWebRTCStream
    {
        /// <summary>
        /// Creates a reliable data stream.
        /// </summary>
        /// <param name="channel"></param>
        public ReliableDataStream(ReliableDataChannel channel)
            : this(new ReliableDataChannel[] { channel })
        {
        }

        /// <summary>
        /// Creates a reliable data stream.
        /// </summary>
        /// <param name="channels"></param>
        public ReliableDataStream(ReliableDataChannel[] channels)
            : base(StreamType.Data, StreamProtocol.SCTP, new StreamFormat[] { }, true)
        {
            // The array is kept as given, so the caller's instance and this property refer to the
            // same channels.
            Channels = channels;
            // The SCTP channel count is set to the largest value a ushort can hold.
            SctpChannelCount = ushort.MaxValue;
            SctpMaxMessageSize = 2147483648L;
            // From https://tools.ietf.org/html/draft-ietf-rtcweb-data-protocol-09:
            // For instantiation and negotiation of an SCTP association used for
            // WebRTC DataChannels the following values SHOULD be used:
            // o  If the selected transport is DTLS, the SCTP encapsulation over
            //    DTLS MUST be used and the SDP "sctp-port" attribute MUST be
            //    included.  The UDP ports to be used are the same as given in the
            //    "m=" line of the SDP.  The SCTP port is the value of the SDP "sctp-
            //    port" attribute.  In the absence of an "sctp-port" attribute the
            //    SCTP port number 5000 is used.
            SctpPort = 5000;
            SctpProtocol = "webrtc-datachannel";

            // The link handlers are attached last, after every SCTP setting they may read has been
            // assigned.
            OnLinkUp += OnStreamLinkUp;
            OnLinkDown += OnStreamLinkDown;
        }

        /// <summary>
        /// The reliable data channels on the stream.
        /// </summary>
        public ReliableDataChannel[] Channels { get; private set; }

        private void OnStreamLinkUp(StreamLinkUpArgs e)
        {
            try
            {
                // Only the DTLS server side opens the SCTP channels. The client waits for the peer
                // to open them, so both ends never open the same streams.
                bool initiateSctpChannels = true;
                EncryptionRole encryptionRole = e.NegotiatedStream.EncryptionRole;
                if (encryptionRole == EncryptionRole.Client)
                {
                    initiateSctpChannels = false;
                }

                ReliableDataManager lifecycleManager = new ReliableDataManager(initiateSctpChannels, e.Stream, e.StreamIndex, e.Link, Channels);
                // The manager is stored on the link before Start. That way the link-down handler
                // can find it and stop it, even if Start throws.
                e.Link.SetReliableDataManager(lifecycleManager);
                lifecycleManager.Start();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failed channel setup does not break
                // the other link-up handlers.
                Log.Error("IceLink WebRTC: Could not process reliable data channel link up event.", ex);
            }
        }

        private void OnStreamLinkDown(StreamLinkDownArgs e)
        {
            try
            {
                ReliableDataManager lifecycleManager = e.Link.GetReliableDataManager();
                if (lifecycleManager != null)
                {
                    lifecycleManager.Stop();
                }
                // The manager is unset even when none was stored, so the link never keeps a stale
                // manager.
                e.Link.UnsetReliableDataManager();
            }
            catch (Exception ex)
            {
                Log.Error("Could not process the reliable data channel onStreamLinkDown event.", ex);
            }
        }
    }
}
