/*
 * Represents one remote candidate as a component id, an address and a port, and converts it to and
 * from the space-separated form "id address port".
 */
using System;
using System.Text;

namespace VALMEBEX.IceLink {
	public class SDPRemoteCandidate {
        public SDPRemoteCandidate(Int32 componentId, String connectionAddress, Int32 port) {
            if (connectionAddress == null) {
                throw new Exception("connectionAddress cannot be null.");
            }

            ComponentId = componentId;
            ConnectionAddress = connectionAddress;
            Port = port;
        }

        public Int32 ComponentId {
            get;
            private set;
        }

        public String ConnectionAddress {
            get;
            private set;
        }

        public Int32 Port {
            get;
            private set;
        }

        public override string ToString() {
            StringBuilder result = new StringBuilder();
            result.Append(ComponentId.ToString());
            result.Append(" ");
            result.Append(ConnectionAddress);
            result.Append(" ");
            result.Append(Port.ToString());
            return result.ToString();
        }

        /// <summary>
        /// Reads only the first three space-separated fields, so "1 a 5000" gives component 1,
        /// address "a" and port 5000. Any fields beyond the third are ignored. Input with fewer
        /// than three fields fails, because the missing array index is out of range.
        /// </summary>
        public static SDPRemoteCandidate Parse(String s) {
            String[] split = s.Split(' ');
            Int32 componentId = ParseAssistant.ParseIntegerValue(split[0]);
            String connectionAddress = split[1];
            Int32 port = ParseAssistant.ParseIntegerValue(split[2]);
            return new SDPRemoteCandidate(componentId, connectionAddress, port);
        }
    }
}
