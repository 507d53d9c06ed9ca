namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a delegate once a UDP receive request has completed.
/// </summary>
public class UdpReceiveCompleteArgs : UdpOutputArgs
{
}
}
