/*
 * Builds a server-reflexive UDP candidate from a base candidate and the STUN server address it was
 * learned from, which GetServerAddress reports. It shares the base's message broker. When the base
 * is a host candidate, it also registers itself on that host and takes a server-reflexive
 * priority.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICEUdpServerReflexiveCandidate : ICEUdpCandidate
    {
        public ICEUdpServerReflexiveCandidate(
            String ipAddress,
            Int32 port,
            Int32 componentId,
            String sdpMediaType,
            Int32 mediaStreamIndex,
            ICEUdpCandidate baseCandidate,
            TransportAddress serverAddress)
            : base(
                ipAddress,
                port,
                componentId,
                sdpMediaType,
                mediaStreamIndex)
        {
            UpdateFromBaseCandidate(baseCandidate);
            // The server address is stored whether or not a base candidate was given.
            ServerAddress = serverAddress;
            if (baseCandidate != null)
            {
                MessageBroker = baseCandidate.MessageBroker;
                if (baseCandidate is ICEUdpHostCandidate)
                {
                    ICEUdpHostCandidate baseCandidateHost = (ICEUdpHostCandidate)baseCandidate;
                    baseCandidateHost.ServerReflexiveCandidate = this;
                    // Priority pairs the server-reflexive type preference with the host's local
                    // preference. No other base type sets a priority here.
                    SetPriority(Candidate.ServerReflexiveTypePreference, baseCandidateHost.LocalPreference);
                }
            }
        }

        public TransportAddress ServerAddress
        {
            get;
            private set;
        }

        public override TransportAddress GetServerAddress()
        {
            return ServerAddress;
        }
    }
}
