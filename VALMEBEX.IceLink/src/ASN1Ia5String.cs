/*
 * Holds an IA5String value. It is written under the universal Ia5String tag, and both directions
 * run through UTF-8 without checking the characters against any alphabet.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1Ia5String
		: ASN1Any
	{
		public ASN1Ia5String()
			: base()
		{
		}

		public ASN1Ia5String(string value)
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
			tag = ASN1UniversalTag.Ia5String;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			return Encoding.UTF8.GetBytes(Value);
		}

		public static new ASN1Ia5String ParseContents(byte[] contents)
		{
			// The whole contents array is decoded, so empty contents give an empty string.
			return new ASN1Ia5String(Encoding.UTF8.GetString(contents, 0, contents.Length));
		}
	}
}
