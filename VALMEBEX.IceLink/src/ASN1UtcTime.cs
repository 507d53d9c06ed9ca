/*
 * Holds a UTCTime as a DateTime. GetContents asks ASN1Any.SerializeTimestamp for six fields of
 * width 2 and appends Z, and ParseContents hands the UTF-8 text to DeserializeTimestamp.
 */
using System;
using System.Text;

namespace VALMEBEX.IceLink
{
	internal class ASN1UtcTime
		: ASN1Any
	{
		public ASN1UtcTime()
			: base()
		{
		}

		public ASN1UtcTime(DateTime value)
			: base()
		{
			Value = value;
		}

		public DateTime Value
		{
			get;
			set;
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = ASN1UniversalTag.UtcTime;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			// The Z is appended after formatting, so it is part of the written text, and
			// DeserializeTimestamp receives it back on parse.
			return Encoding.UTF8.GetBytes(ASN1Any.SerializeTimestamp(Value, 2, 2, 2, 2, 2, 2) + "Z");
		}

		public static new ASN1UtcTime ParseContents(byte[] contents)
		{
			var dt = ASN1Any.DeserializeTimestamp(Encoding.UTF8.GetString(contents, 0, contents.Length));
			return new ASN1UtcTime(dt);
		}
	}
}
