/*
 * Delegate type that builds a STUN message from a creation-arguments object.
 */
namespace VALMEBEX.IceLink
{
	internal delegate STUNMessage STUNMessageCreationDelegate(STUNMessageCreationArgs e);
}
