/*
 * Supplies the SDP candidate type tokens host, srflx, prflx and relay, and maps an ICE candidate
 * object to its token by checking its runtime class.
 */
using System;

namespace VALMEBEX.IceLink {
	public static class SDPCandidateType {
        public static String Host {
            get {
                return "host";
            }
        }

        public static String ServerReflexive {
            get {
                return "srflx";
            }
        }

        public static String PeerReflexive {
            get {
                return "prflx";
            }
        }

        public static String Relayed {
            get {
                return "relay";
            }
        }
        
        /// <summary>
        /// Tests the candidate's class in a fixed order and returns the first match, so an
        /// ICEUdpHostCandidate yields "host". Any other candidate class, or a null candidate (for
        /// which every is test is false), falls through to the exception.
        /// </summary>
        internal static String GetCandidateTypeForCandidate(ICECandidate candidate) {
            if (candidate is ICEUdpHostCandidate) {
                return SDPCandidateType.Host;
            }
            else if (candidate is ICEUdpServerReflexiveCandidate) {
                return SDPCandidateType.ServerReflexive;
            }
            else if (candidate is ICEUdpPeerReflexiveCandidate) {
                return SDPCandidateType.PeerReflexive;
            }
            else if (candidate is ICEUdpRelayedCandidate) {
                return SDPCandidateType.Relayed;
            }
            else {
                throw new Exception("Only host, server reflexive, peer reflexive, and relayed candidates are supported by ICE.");
            }
        }
	}
}
