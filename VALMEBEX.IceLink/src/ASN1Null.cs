/*
 * Represents NULL. Its contents are always empty, and ParseContents accepts only an empty contents
 * array, returning null for any other length so that a malformed element fails to parse.
 */
namespace VALMEBEX.IceLink
{
	internal class ASN1Null
		: ASN1Any
	{
		public ASN1Null()
			: base()
		{
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = ASN1UniversalTag.Null;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			return new byte[0];
		}

		public static new ASN1Null ParseContents(byte[] contents)
		{
			if (contents.Length != 0)
			{
				return null;
			}

			return new ASN1Null();
		}
	}
}
