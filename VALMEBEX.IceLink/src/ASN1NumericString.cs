/*
 * Keeps a NumericString value as text. It is written under the universal NumericString tag with
 * UTF-8 contents, and ParseContents decodes the full contents array the same way.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1NumericString
		: ASN1Any
	{
		public ASN1NumericString()
			: base()
		{
		}

		public ASN1NumericString(string value)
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
			tag = ASN1UniversalTag.NumericString;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			// A null Value makes GetBytes throw, so Value must be set before encoding.
			return Encoding.UTF8.GetBytes(Value);
		}

		public static new ASN1NumericString ParseContents(byte[] contents)
		{
			return new ASN1NumericString(Encoding.UTF8.GetString(contents, 0, contents.Length));
		}
	}
}
