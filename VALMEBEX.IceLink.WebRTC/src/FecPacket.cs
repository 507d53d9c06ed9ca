/*
 * Pairs an FEC packet's raw bytes and source value with a list of protected-packet entries, which
 * the constructor starts empty.
 */
using System.Collections.Generic;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.WebRTC;

namespace VALMEBEX.IceLink.WebRTC
{
    internal class FecPacket : FecSortablePacket {
      public FecPacket() {
        ProtectedPacketList = new List<FecProtectedPacket>();
      }
      public List<FecProtectedPacket> ProtectedPacketList { get; set; }
      public long SynchronizationSource { get; set; }
      public FecRawPacket Raw { get; set; }
    }
}
