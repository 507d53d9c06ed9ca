/*
 * Delegate type that builds an SDP attribute from a creation-arguments object.
 */
namespace VALMEBEX.IceLink
{
	internal delegate SDPAttribute SDPAttributeCreationDelegate(SDPAttributeCreationArgs e);
}
