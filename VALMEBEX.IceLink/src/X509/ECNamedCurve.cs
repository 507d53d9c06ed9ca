/*
 * Supplies object identifier arcs for a set of named curves and converts between those arcs and
 * the EcdsaNamedCurve enumeration. Every property builds a new array on each call, so a caller
 * that changes a returned array does not affect later results. Only three of the identifiers map
 * to the enumeration, and ToEnum and FromEnum throw for anything else. Over those three the two
 * methods are inverses.
 */
using System;
using ObjectIdentifier = VALMEBEX.IceLink.ASN1ObjectIdentifier;

namespace VALMEBEX.IceLink.X509
{
    internal class ECNamedCurve
    {
        /// <summary>
        /// Because each getter returns a new array, comparisons against it must use
        /// ObjectIdentifier.AreEqual rather than reference equality.
        /// </summary>
        public static long[] SecP192R1
        {
            get { return new long[] { 1, 2, 840, 10045, 3, 1, 1 }; }
        }

        public static long[] SecT163K1
        {
            get { return new long[] { 1, 3, 132, 0, 1 }; }
        }

        public static long[] SecT163R2
        {
            get { return new long[] { 1, 3, 132, 0, 15 }; }
        }

        public static long[] SecP224R1
        {
            get { return new long[] { 1, 3, 132, 0, 33 }; }
        }

        public static long[] SecT233K1
        {
            get { return new long[] { 1, 3, 132, 0, 26 }; }
        }

        public static long[] SecT233R1
        {
            get { return new long[] { 1, 3, 132, 0, 27 }; }
        }

        public static long[] SecP256R1
        {
            get { return new long[] { 1, 2, 840, 10045, 3, 1, 7 }; }
        }

        public static long[] SecT283K1
        {
            get { return new long[] { 1, 3, 132, 0, 16 }; }
        }

        public static long[] SecT283R1
        {
            get { return new long[] { 1, 3, 132, 0, 17 }; }
        }

        public static long[] SecP384R1
        {
            get { return new long[] { 1, 3, 132, 0, 34 }; }
        }

        public static long[] SecT409K1
        {
            get { return new long[] { 1, 3, 132, 0, 36 }; }
        }

        public static long[] SecT409R1
        {
            get { return new long[] { 1, 3, 132, 0, 37 }; }
        }

        public static long[] SecP521R1
        {
            get { return new long[] { 1, 3, 132, 0, 35 }; }
        }

        public static long[] SecT571K1
        {
            get { return new long[] { 1, 3, 132, 0, 38 }; }
        }
        
        public static long[] SecT571R1
        {
            get { return new long[] { 1, 3, 132, 0, 39 }; }
        }
        
        /// <summary>
        /// Converts a bytes identifier to an enumeration.
        /// </summary>
        /// <param name="namedCurveIdentifier">The identifier.</param>
        /// <returns>The converted value.</returns>
        public static EcdsaNamedCurve ToEnum(long[] namedCurveIdentifier)
        {
            // Matching is by value through ObjectIdentifier.AreEqual, checked in the order P256,
            // P384, P521; the first match wins.
            if (ObjectIdentifier.AreEqual(namedCurveIdentifier, SecP256R1))
                return EcdsaNamedCurve.P256;
            if (ObjectIdentifier.AreEqual(namedCurveIdentifier, SecP384R1))
                return EcdsaNamedCurve.P384;
            if (ObjectIdentifier.AreEqual(namedCurveIdentifier, SecP521R1))
                return EcdsaNamedCurve.P521;
            // Any other identifier throws instead of returning a default, including the other
            // curves defined in this class.
            throw new Exception("Unsupported named curve.");
        }

        /// <summary>
        /// Converts an enumeration to an bytes identifier.
        /// </summary>
        /// <param name="namedCurve">The enumeration.</param>
        /// <returns>The converted value.</returns>
        public static long[] FromEnum(EcdsaNamedCurve namedCurve)
        {
            // Reverse of ToEnum: each supported enumeration value returns a new copy of its arcs.
            if (namedCurve == EcdsaNamedCurve.P256)
                return ECNamedCurve.SecP256R1;
            if (namedCurve == EcdsaNamedCurve.P384)
                return ECNamedCurve.SecP384R1;
            if (namedCurve == EcdsaNamedCurve.P521)
                return ECNamedCurve.SecP521R1;
            // Enumeration values other than these three throw, so adding a curve means extending
            // both methods.
            throw new Exception("Unsupported named curve.");
        }
    }
}
