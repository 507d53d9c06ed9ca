using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Specifies VideoCodec usages.
	/// </summary>
	public enum CodecUsage
	{
		/// <summary>
		/// Encoder.
		/// </summary>
		Encoder = 0x01,
		/// <summary>
		/// Decoder.
		/// </summary>
		Decoder = 0x02,
		/// <summary>
		/// Packetizer.
		/// </summary>
		Packetizer = 0x04
	}
}
