/*
 * Holds a UTF8String, whose tag matches the UTF-8 encoding used here. GetContents writes Value's
 * UTF-8 bytes, and ParseContents decodes the whole contents array back into a string.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1Utf8String
		: ASN1Any
	{
		public ASN1Utf8String()
			: base()
		{
		}

		public ASN1Utf8String(string value)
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
			tag = ASN1UniversalTag.Utf8String;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			return Encoding.UTF8.GetBytes(Value);
		}

		public static new ASN1Utf8String ParseContents(byte[] contents)
		{
			return new ASN1Utf8String(Encoding.UTF8.GetString(contents, 0, contents.Length));
		}
	}
}
