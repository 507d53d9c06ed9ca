/*
 * Holds a GraphicString value as a .NET string. GetProperties gives a universal, primitive,
 * definite-length header, and the contents are the string's UTF-8 bytes, which ParseContents reads
 * back the same way.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1GraphicString
		: ASN1Any
	{
		public ASN1GraphicString()
			: base()
		{
		}

		public ASN1GraphicString(string value)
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
			tag = ASN1UniversalTag.GraphicString;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			// Value must be set before encoding, because Encoding.UTF8.GetBytes throws on a null
			// string.
			return Encoding.UTF8.GetBytes(Value);
		}

		public static new ASN1GraphicString ParseContents(byte[] contents)
		{
			return new ASN1GraphicString(Encoding.UTF8.GetString(contents, 0, contents.Length));
		}
	}
}
