namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a delegate once a TCP accept request has completed.
/// </summary>
public class TcpAcceptCompleteArgs : TcpOutputArgs
{
}
}
