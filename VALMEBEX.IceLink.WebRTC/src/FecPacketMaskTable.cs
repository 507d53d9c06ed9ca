/*
 * Picks a mask type for the packet count, then its table.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	internal partial class FecPacketMaskTable
	{
		#region Constructors

		public FecPacketMaskTable(FecMaskType maskType, int numMediaPackets)
		{
			this.MaskType = SelectMaskType(maskType, numMediaPackets);
			// Reads the chosen MaskType, so this must follow that assignment.
			this.Table = SelectMaskTable(this.MaskType);
		}

		#endregion
	}
}
