/*
 * Records a permission for one remote IP address, kept as a plain string, with a deadline five
 * minutes after construction that ExtendTimeToExpiry resets. IsExpired compares the current UTC
 * time to that deadline on each read. TimeToExpiry gives whole seconds left and turns negative
 * once the deadline has passed.
 */
using System;

namespace VALMEBEX.IceLink
{
    class TURNPermission
    {
        private DateTime Expires;

        public TURNPermission(string address)
        {
            Address = address;
            ExtendTimeToExpiry();
        }

        public string Address
        {
            get;
            private set;
        }

        public int TimeToExpiry
        {
            get
            {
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
            // Timeout after 5 minutes.
            SetTimeToExpiry(300);
        }

        private void SetTimeToExpiry(int timeToExpiry)
        {
            Expires = DateTime.UtcNow.AddSeconds(timeToExpiry);
        }

        public override string ToString()
        {
            return Address;
        }
    }
}
