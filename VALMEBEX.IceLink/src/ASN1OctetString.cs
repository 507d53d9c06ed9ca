/*
 * Keeps the octets as a hex string. Value holds the text, and ValueBytes and GetContents turn it
 * into bytes with BitAssistant.GetHexBytes. Both the byte[] constructor and ParseContents turn
 * bytes into that text with GetHexString.
 */
using System;

namespace VALMEBEX.IceLink
{
	internal class ASN1OctetString
		: ASN1Any
	{
		private static string DefaultValue = String.Empty;
		
		public ASN1OctetString()
			: base()
		{
		}

		public ASN1OctetString(string value)
			: base()
		{
			Value = value;
		}

		public ASN1OctetString(byte[] valueBytes)
			: base()
		{
			ValueBytes = valueBytes;
		}

		private string _Value;
		public string Value
		{
			get
			{
				return (_Value ?? DefaultValue);
			}
			set
			{
				// A null assignment stores an empty string, so Value never returns null and an
				// unset instance encodes from empty text.
				_Value = value ?? DefaultValue;
			}
		}

		public byte[] ValueBytes
		{
			get
			{
				return BitAssistant.GetHexBytes(Value);
			}
			set
			{
				Value = BitAssistant.GetHexString(value);
			}
		}

		public static ASN1OctetString FromValueBytes(byte[] valueBytes)
		{
			return new ASN1OctetString() { ValueBytes = valueBytes };
		}

		public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
		{
			tag = ASN1UniversalTag.OctetString;
			klass = 0; //Universal
			isConstructed = false;
			isIndefinite = false;
		}

		public override byte[] GetContents()
		{
			return BitAssistant.GetHexBytes(Value);
		}

		public static new ASN1OctetString ParseContents(byte[] contents)
		{
			return new ASN1OctetString(BitAssistant.GetHexString(contents));
		}
	}
}
