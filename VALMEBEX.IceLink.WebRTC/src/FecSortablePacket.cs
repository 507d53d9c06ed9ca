/*
 * Holds a packet sequence number kept to 16 bits: the setter masks every assigned value with
 * 0xFFFF.
 */
namespace VALMEBEX.IceLink.WebRTC
{
    public class FecSortablePacket
    {
        private int _SequenceNumber;

        public FecSortablePacket() { }

        public int SequenceNumber
        {
            get { return _SequenceNumber; }
            set { _SequenceNumber = (value & 0xFFFF); }
        }
    }
}
