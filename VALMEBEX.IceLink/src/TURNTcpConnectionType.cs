/*
 * Three TURN TCP connection kinds, numbered one to three, starting with Unknown.
 */
namespace VALMEBEX.IceLink
{
    internal enum TURNTcpConnectionType
    {
        Unknown = 1,
        Control = 2,
        ClientData = 3
    }
}
