/*
 * Base class for render providers, with random helpers for simulated packet loss and delay. Each
 * drop or delay decision compares the given percentage with a fresh draw from Randomizer.Next(0,
 * 100), and GetPacketDelay adds 1 to its draw.
 */
namespace VALMEBEX.IceLink.WebRTC
{
    public class RenderProvider : Dynamic
    {
        private Randomizer Randomizer = new Randomizer();

        public RenderProvider()
        {
        }

        protected bool ShouldDropPacket(int dropPacketProbability)
        {
            int value = Randomizer.Next(0, 100);
            return dropPacketProbability > value;
        }

        protected bool ShouldDelayPacket(int delayPacketProbability)
        {
            int value = Randomizer.Next(0, 100);
            return delayPacketProbability > value;
        }

        protected int GetPacketDelay(int delayPacketMaximum)
        {
            return 1 + Randomizer.Next(0, delayPacketMaximum);
        }
    }
}
