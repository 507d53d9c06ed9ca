using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a base capture provider.
	/// </summary>
	public class CaptureProvider : Dynamic
	{
		private Randomizer Randomizer = new Randomizer();

		public CaptureProvider() { }

		protected bool ShouldDropPacket(Int32 dropPacketProbability)
		{
			// Next(0,100) yields 0 to 99, so a probability of 0 never triggers and 100 always
			// does.
			Int32 chance = Randomizer.Next(0, 100);
			return (dropPacketProbability > chance);
		}

		protected bool ShouldDelayPacket(Int32 delayPacketProbability)
		{
			Int32 chance = Randomizer.Next(0, 100);
			return (delayPacketProbability > chance);
		}

		protected Int32 GetPacketDelay(Int32 delayPacketMaximum)
		{
			//The 1 is to prevent 0 from being returned, which would be a true no-op.
			return 1 + Randomizer.Next(0, delayPacketMaximum);
		}
	}
}
