/*
 * Tracks one TURN channel binding, which pairs a remote transport address with a channel number
 * and has its own deadline. The deadline starts ten minutes out at construction, and each
 * ExtendTimeToExpiry call moves it to ten minutes from that moment. Callers check expiry by
 * reading IsExpired.
 */
using System;

namespace VALMEBEX.IceLink
{
    class TURNChannelBinding
    {
        private DateTime Expires;

		public TURNChannelBinding(TransportAddress address, int channelNumber)
		{
            Address = address;
            ChannelNumber = channelNumber;
            ExtendTimeToExpiry();
		}

		public TransportAddress Address
		{
		    get;
		    private set;
		}

        public int ChannelNumber
        {
            get;
            private set;
        }

        public int TimeToExpiry
		{
            get
            {
                // Whole seconds left, cut toward zero by integer division; once the deadline
                // passes it goes negative, e.g. 2.5 seconds late gives -2.
                return (int)((Expires.Ticks - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerSecond);
            }
		}

        public bool IsExpired
        {
            get
            {
                return (DateTime.UtcNow.Ticks > Expires.Ticks);
            }
        }

        public void ExtendTimeToExpiry()
        {
            // Timeout after ten minutes.
            SetTimeToExpiry(600);
        }

        private void SetTimeToExpiry(int timeToExpiry)
        {
            Expires = DateTime.UtcNow.AddSeconds(timeToExpiry);
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", ChannelNumber.ToString(), Address.ToString());
        }
    }
}
