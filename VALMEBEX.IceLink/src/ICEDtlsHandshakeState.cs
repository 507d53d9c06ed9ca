/*
 * Four DTLS handshake states, Inactive, Running, Failed and Finished, numbered one to four.
 */
namespace VALMEBEX.IceLink
{
	internal enum ICEDtlsHandshakeState
	{
		Inactive = 1,
		Running = 2,
		Failed = 3,
		Finished = 4,
	}
}
