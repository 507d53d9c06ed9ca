/*
 * Bundles the allocation, the sender's transport address and the payload of one received packet
 * into a read-only object. The constructor rejects a null for any of the three, so readers of its
 * properties need no null checks.
 */
using System;

namespace VALMEBEX.IceLink
{
    class TURNDataReceivedArgs
    {
        public TURNDataReceivedArgs(TURNAllocation allocation, TransportAddress remoteAddress, byte[] data)
        {
            if (allocation == null)
            {
                throw new Exception("allocation cannot be null.");
            }
            if (remoteAddress == null)
            {
                throw new Exception("remoteAddress cannot be null.");
            }
            if (data == null)
            {
                throw new Exception("data cannot be null.");
            }
            Allocation = allocation;
            RemoteAddress = remoteAddress;
            // The caller's array is stored by reference, so later changes to it show through Data.
            Data = data;
        }

        public TURNAllocation Allocation
        {
            get;
            private set;
        }

        public TransportAddress RemoteAddress
        {
            get;
            private set;
        }

        public byte[] Data
        {
            get;
            private set;
        }
    }
}
