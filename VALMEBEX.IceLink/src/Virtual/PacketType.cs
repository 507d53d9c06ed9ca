/*
 * Kinds of virtual transport packets: data and connect, each paired with its own acknowledgement
 * type.
 */
namespace VALMEBEX.IceLink.Virtual
{
    internal enum PacketType
    {
        Data = 1,
        DataAck = 2,
        Connect = 3,
        ConnectAck = 4
    }
}
