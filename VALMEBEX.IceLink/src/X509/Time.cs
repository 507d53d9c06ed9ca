using System;

namespace VALMEBEX.IceLink.X509 {
    /// <summary>
    /// A wrapper for a reoccurring time.
    /// </summary>
    internal class Time {

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public DateTime Value { get; set; }

        /// <summary>
        /// Gets or sets the time type.
        /// </summary>
        public TimeType Type { get; set; }

        /// <summary>
        /// Constructs a time.
        /// </summary>
        public Time()
            : this(DateTime.UtcNow, TimeType.Utc) {
        }

        /// <summary>
        /// Constructs a time from a time and time type.
        /// </summary>
        /// <param name="value">The time.</param>
        /// <param name="type">The time type.</param>
        public Time(DateTime value, TimeType type) {
            // The parameterless constructor stamps DateTime.UtcNow when the object is created,
            // with the Utc type.
            Value = value;
            Type = type;
        }

        /// <summary>
        /// Converts the time to ASN.1.
        /// </summary>
        public ASN1Any ToAsn1() {
            // Type alone selects the encoding; Value is passed on without any conversion here.
            if (Type == TimeType.Utc) {
                return new ASN1UtcTime(Value);
            }
            else if (Type == TimeType.Generalized) {
                return new ASN1GeneralizedTime(Value);
            }
            // Any other Type gives null.
            return null;
        }

        /// <summary>
        /// Gets the time from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static Time FromAsn1(ASN1Any any) {
            // Records which form was read, so ToAsn1 writes the same form back; any other element
            // type gives null.
            ASN1UtcTime ut = any as ASN1UtcTime;
            if (ut != null) {
                return new Time(ut.Value, TimeType.Utc);
            }
            ASN1GeneralizedTime gt = any as ASN1GeneralizedTime;
            if (gt != null) {
                return new Time(gt.Value, TimeType.Generalized);
            }
            return null;
        }

    }
}
