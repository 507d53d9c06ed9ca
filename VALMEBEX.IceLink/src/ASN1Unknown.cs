/*
 * Carries an element as raw parts. The caller supplies the tag, the class, the constructed and
 * indefinite flags and the content bytes. GetProperties returns these unchanged and GetContents
 * returns the stored array as it is. Unwrap reads such an element's content as one nested encoded
 * element and reports the outer tag.
 */
namespace VALMEBEX.IceLink
{
	internal class ASN1Unknown
		: ASN1Any
	{
		public ASN1Unknown(int tag, int klass, bool isConstructed, bool isIndefinite)
			: this(tag, klass, isConstructed, isIndefinite, null)
		{
		}

		public ASN1Unknown(int tag, int klass, bool isConstructed, bool isIndefinite, byte[] value)
			: base()
		{
			Tag = tag;
			Klass = klass;
			IsConstructed = isConstructed;
			IsIndefinite = isIndefinite;
			Value = value;
		}

		public int Tag
		{
			get;
			set;
		}

		public int Klass
		{
			get;
			set;
		}

		public bool IsConstructed
		{
			get;
			set;
		}

		public bool IsIndefinite
		{
			get;
			set;
		}

		public byte[] Value
		{
			get;
			set;
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = Tag;
			klass = Klass;
			isConstructed = IsConstructed;
			isIndefinite = IsIndefinite;
		}

		public override byte[] GetContents()
		{
			return Value;
		}

		public static ASN1Unknown ParseContents(int tag, int klass, bool isConstructed, bool isIndefinite, byte[] contents)
		{
			return new ASN1Unknown(tag, klass, isConstructed, isIndefinite, contents);
		}

		/// <summary>
		/// Opens an explicitly tagged element: gives its tag and parses the value it holds.
		/// </summary>
		public static ASN1Any Unwrap(ASN1Any any, out int tag)
		{
			// A value of any other type throws InvalidCastException at this cast.
			var u = (ASN1Unknown)any;
			tag = u.Tag;
			return ParseBytes(u.Value);
		}
	}
}
