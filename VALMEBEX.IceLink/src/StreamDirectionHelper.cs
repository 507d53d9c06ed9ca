using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The SDP names of the stream directions ("sendrecv", "sendonly", "recvonly", "inactive").
    /// </summary>
    public static class StreamDirectionHelper
    {
        /// <summary>
        /// The SDP name of a direction; Unset has none and gives null.
        /// </summary>
        public static string DirectionToString(StreamDirection direction)
        {
            switch (direction)
            {
                case StreamDirection.SendReceive:
                    return "sendrecv";
                case StreamDirection.SendOnly:
                    return "sendonly";
                case StreamDirection.ReceiveOnly:
                    return "recvonly";
                case StreamDirection.Inactive:
                    return "inactive";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The direction of an SDP name; an unknown name gives Unset.
        /// </summary>
        public static StreamDirection DirectionFromString(string direction)
        {
            switch (direction)
            {
                case "sendrecv":
                    return StreamDirection.SendReceive;
                case "sendonly":
                    return StreamDirection.SendOnly;
                case "recvonly":
                    return StreamDirection.ReceiveOnly;
                case "inactive":
                    return StreamDirection.Inactive;
                default:
                    return StreamDirection.Unset;
            }
        }
    }
}
