/*
 * Builds and parses a one-byte-form RTP header extension that carries a 24-bit send-time value.
 * The value is given directly, derived from a millisecond count, or taken from the scheduler's
 * current time the first time AbsSendTime24 is read while still unset. FillBytes and ParseBytes
 * use the same four-byte layout.
 */
using System;

namespace VALMEBEX.IceLink.Rtp {
    class AbsSendTime : HeaderExtensionElement
    {
        public const string FormalName = "http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time";

        /// <summary>
        /// Writes the 4-bit id and then the 4-bit length field, which in the one-byte form holds
        /// the data length minus one, so 2 announces the three bytes that Write24 writes; header
        /// plus data is 4 bytes.
        /// </summary>
        internal override void FillBytes(DataBuffer buffer, int offset, out int bytesWritten) 
        {
            buffer.Write4(this.Id, offset, 0);
            buffer.Write4(2, offset, 4);
            buffer.Write24(this.AbsSendTime24, offset + 1);
            bytesWritten = 4;
        }
        public override int Length { get { return 4; } }

        private int _absSendTime24 = -1;
        private int ConvertTimeToAbsSendtime24(Int64 milliseconds)
        {
            // Divides by the constant and keeps only the low 24 bits, so a quotient of 16777216 or
            // more wraps around; for example, 16777217 becomes 1.
            return (int)((long)(milliseconds / (double)( 0.00381469)) & 16777215);
        }

        public int AbsSendTime24 {
            get {
                // -1 means "not yet set"; a masked 24-bit value can never be -1.
                if (this._absSendTime24 == -1) {
                    this._absSendTime24 = ConvertTimeToAbsSendtime24(Scheduler.GetCurrentTime());
                }
                return this._absSendTime24;
            }
            private set { this._absSendTime24 = value; }
        }

        private AbsSendTime() {
            this.Id = -1;
            this.Type = HeaderExtensionType.AbsSendTime;
            this.Form = HeaderExtensionForm.OneByte;
        }

        public AbsSendTime(Int64 ntpTime) : this() {
            AbsSendTime24 = ConvertTimeToAbsSendtime24(ntpTime);
        }

        public AbsSendTime(int id, int abs_send_time_24) : this() {
            this.Id = id;
            this.AbsSendTime24 = abs_send_time_24;
        }

        public new static AbsSendTime ParseBytes(DataBuffer buf, int offset, out int bytesRead) {
            var id = buf.Read4(offset, 0);
            var length = buf.Read4(offset, 4);
            if(length != 2) 
                throw new Exception(string.Format("Could not parse Abs-send-time RTP header. Declared length {0} does not match expected length of 3.", length.ToString()));
            var abs_send_time_24 = buf.Read24(offset + 1); 

            bytesRead = 4;
            return new AbsSendTime(id, abs_send_time_24);
        }
    }
}
