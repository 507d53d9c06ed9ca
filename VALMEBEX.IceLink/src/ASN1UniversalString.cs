/*
 * Represents a UniversalString. GetProperties reports a universal, primitive, definite-length
 * header with tag 28, and the text is written and read back as UTF-8 through GetContents and
 * ParseContents.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1UniversalString
		: ASN1Any
	{
		public ASN1UniversalString()
			: base()
		{
		}

		public ASN1UniversalString(string value)
			: base()
		{
			Value = value;
		}

		public string Value
		{
			get;
			set;
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = ASN1UniversalTag.UniversalString;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			return Encoding.UTF8.GetBytes(Value);
		}

		public static new ASN1UniversalString ParseContents(byte[] contents)
		{
			return new ASN1UniversalString(Encoding.UTF8.GetString(contents, 0, contents.Length));
		}
	}
}
