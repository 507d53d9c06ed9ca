/*
 * Gathers the universal-class tag numbers as constants, which each type's GetProperties reports
 * and ASN1Set compares when sorting. Numbers 14 and 15 have no entry, and the highest listed is
 * 30.
 */
using System;

namespace VALMEBEX.IceLink
{
	internal class ASN1UniversalTag
	{
		public const int Boolean = 1;
		public const int Integer = 2;
		public const int BitString = 3;
		public const int OctetString = 4;
		public const int Null = 5;
		public const int ObjectIdentifier = 6;
		public const int ObjectDescriptor = 7;
		public const int External = 8;
		public const int Real = 9;
		public const int Enumerated = 10;
		public const int EmbeddedPdv = 11;
		public const int Utf8String = 12;
		public const int RelativeOid = 13;
		/// <summary>
		/// ASN1SequenceOf and ASN1SetOf report these same two numbers, so they share them with
		/// ASN1Sequence and ASN1Set.
		/// </summary>
		public const int Sequence = 16;
		public const int Set = 17;
		public const int NumericString = 18;
		public const int PrintableString = 19;
		public const int TeletexString = 20;
		public const int VideotexString = 21;
		public const int Ia5String = 22;
		public const int UtcTime = 23;
		public const int GeneralizedTime = 24;
		public const int GraphicString = 25;
		public const int VisibleString = 26;
		public const int GeneralString = 27;
		public const int UniversalString = 28;
		public const int CharacterString = 29;
		public const int BmpString = 30;
	}
}
