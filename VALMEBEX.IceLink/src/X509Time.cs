/*
 * Holds a certificate time and the encoding to use for it, and converts to and from the matching
 * ASN.1 UTC or generalized time element.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class X509Time
    {
        /// <summary>
        /// Defaults to the current UTC time in the UTC time encoding.
        /// </summary>
        public X509Time()
            : this(DateTime.UtcNow, X509TimeType.Utc)
        {
        }

        public X509Time(DateTime time, X509TimeType timeType)
        {
            Time = time;
            TimeType = timeType;
        }

        public DateTime Time { get; set; }

        public X509TimeType TimeType { get; set; }

        public ASN1Any ToAsn1()
        {
            if (TimeType == X509TimeType.Utc)
            {
                return new ASN1UtcTime(Time);
            }
            else if (TimeType == X509TimeType.Generalized)
            {
                return new ASN1GeneralizedTime(Time);
            }
            else
            {
                // Any other TimeType value gives null.
                return null;
            }
        }

        public static X509Time FromAsn1(ASN1Any any)
        {
            var utcTime = (any as ASN1UtcTime);
            if (utcTime != null)
            {
                return new X509Time(utcTime.Value, X509TimeType.Utc);
            }
            var generalizedTime = (any as ASN1GeneralizedTime);
            if (generalizedTime != null)
            {
                return new X509Time(generalizedTime.Value, X509TimeType.Generalized);
            }
            // An element of any other type gives null.
            return null;
        }
    }
}
