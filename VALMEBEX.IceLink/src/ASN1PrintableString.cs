/*
 * Stores a PrintableString value. Encoding writes a universal, primitive header with the
 * PrintableString tag followed by the string's UTF-8 bytes, and ParseContents builds a new
 * instance from the UTF-8 text of the whole contents.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1PrintableString
		: ASN1Any
	{
		public ASN1PrintableString()
			: base()
		{
		}

		public ASN1PrintableString(string value)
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
			tag = ASN1UniversalTag.PrintableString;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			return Encoding.UTF8.GetBytes(Value);
		}

		public static new ASN1PrintableString ParseContents(byte[] contents)
		{
			return new ASN1PrintableString(Encoding.UTF8.GetString(contents, 0, contents.Length));
		}
	}
}
