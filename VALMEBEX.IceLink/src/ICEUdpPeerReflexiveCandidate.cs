/*
 * Builds a peer-reflexive UDP candidate whose settings come from a base candidate. It shares that
 * base's message broker, and when the base is a host candidate it also links itself back to that
 * host and takes a peer-reflexive priority.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICEUdpPeerReflexiveCandidate : ICEUdpCandidate
    {
        public ICEUdpPeerReflexiveCandidate(
            String ipAddress,
            Int32 port,
            Int32 componentId,
            String sdpMediaType,
            Int32 mediaStreamIndex,
            ICEUdpCandidate baseCandidate)
            : base(
                ipAddress,
                port,
                componentId,
                sdpMediaType,
                mediaStreamIndex)
        {
            UpdateFromBaseCandidate(baseCandidate);
            if (baseCandidate != null)
            {
                MessageBroker = baseCandidate.MessageBroker;
                if (baseCandidate is ICEUdpHostCandidate)
                {
                    ICEUdpHostCandidate baseCandidateHost = (ICEUdpHostCandidate)baseCandidate;
                    baseCandidateHost.PeerReflexiveCandidate = this;
                    // Priority pairs the peer-reflexive type preference with the host's local
                    // preference. For any other kind of base, this constructor sets no priority.
                    SetPriority(Candidate.PeerReflexiveTypePreference, baseCandidateHost.LocalPreference);
                }
            }
        }

        public override TransportAddress GetServerAddress()
        {
            //don't report a server address, because we used a base address
            return null;
         }
    }
}
