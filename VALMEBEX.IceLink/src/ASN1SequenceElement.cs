/*
 * Bundles an element with an optional flag and default bytes. The shorter constructors pass a null
 * default and optional false to the full one, which only stores the three values.
 */
namespace VALMEBEX.IceLink
{
	internal class ASN1SequenceElement
	{
		public ASN1SequenceElement(ASN1Any value)
			: this(value, null, false)
		{
		}

		public ASN1SequenceElement(ASN1Any value, byte[] defaultt)
			: this(value, defaultt, false)
		{
		}

		public ASN1SequenceElement(ASN1Any value, byte[] defaultt, bool optional)
			: base()
		{
			Value = value;
			Optional = optional;
			Default = defaultt;
		}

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

		public ASN1Any Value
		{
			get;
			set;
		}
	}
}
