/*
 * Abstract base holding the codec settings shared by audio and video registrations: preference
 * flag, static payload type, encoding name and clock rate.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
    internal abstract class Registration
    {
        protected Registration()
        {
        }

        public bool Preferred
        {
            get;
            set;
        }

        public int StaticPayloadType
        {
            get;
            set;
        }

        public String EncodingName
        {
            get;
            set;
        }

        public int ClockRate
        {
            get;
            set;
        }
    }
}
