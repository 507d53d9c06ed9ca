/*
 * Carries an allocation together with one socket accepted on it, which is either a real TcpSocket
 * or a VirtualTcpSocket.
 */
using System;

namespace VALMEBEX.IceLink
{
    class TURNSocketAcceptedArgs
    {
        public TURNSocketAcceptedArgs(TURNAllocation allocation, TcpSocket socket, VirtualTcpSocket virtualSocket)
        {
            if (allocation == null)
            {
                throw new Exception("allocation cannot be null.");
            }
            // Only one socket has to be set, since this fails only when both are null; readers
            // must test which one is present.
            if (socket == null && virtualSocket == null)
            {
                throw new Exception("socket cannot be null.");
            }
            Allocation = allocation;
            Socket = socket;
            VirtualSocket = virtualSocket;
        }

        public TURNAllocation Allocation
        {
            get;
            private set;
        }

        public TcpSocket Socket
        {
            get;
            private set;
        }

        public VirtualTcpSocket VirtualSocket
        {
            get;
            private set;
        }
    }
}
