/*
 * Holds a Type, a byte-array default and an optional flag. The shorter constructors pass a null
 * default and false for optional.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ASN1ArrayElement
    {
        #region Constructors

        public ASN1ArrayElement(Type type)
            : this(type, null, false)
        {
        }

        public ASN1ArrayElement(Type type, byte[] defaultt)
            : this(type, defaultt, false)
        {
        }

        public ASN1ArrayElement(Type type, byte[] defaultt, bool optional)
        {
            Type = type;
            Optional = optional;
            Default = defaultt;
        }

        #endregion

        #region Properties

        public bool Optional
        {
            get;
            set;
        }

        public byte[] Default
        {
            get;
            set;
        }

        public Type Type
        {
            get;
            set;
        }

        #endregion
    }
}
