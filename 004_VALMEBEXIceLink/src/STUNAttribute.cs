namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Builds a STUN attribute from the values given in its creation args.
	/// </summary>
	internal delegate STUNAttribute STUNAttributeCreationDelegate(STUNAttributeCreationArgs e);
}
