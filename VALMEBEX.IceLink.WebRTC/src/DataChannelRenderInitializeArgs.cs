namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Arguments for initializing a data channel render provider.
	/// </summary>
	internal class DataChannelRenderInitializeArgs
	{
	}
}
