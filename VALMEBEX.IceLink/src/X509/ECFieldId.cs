/*
 * Converts an elliptic-curve field identifier between ASN.1 and an object holding an identifier
 * FieldType and untyped Parameters.
 */
using System.Collections.Generic ;

using Any = VALMEBEX.IceLink.ASN1Any;
using ObjectIdentifier = VALMEBEX.IceLink.ASN1ObjectIdentifier;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
	class ECFieldId
	{
		public long[] FieldType
		{
			get;
			set;
		}

		public object Parameters
		{
			get;
			set;
		}

		/// <summary>
		/// Encoding emits a sequence holding just the FieldType object identifier.
		/// </summary>
		public VALMEBEX.IceLink.ASN1Any ToAsn1()
		{
			var any = new List<VALMEBEX.IceLink.ASN1Any>();
			any.Add(new ObjectIdentifier(FieldType));
			return new Sequence(any.ToArray());
		}

		public static ECFieldId FromAsn1(Any any)
		{
			var sequence = any as Sequence;
			if (sequence == null)
			{
				return null;
			}
			// Fewer than two values yields null. Otherwise the first value is cast to an object
			// identifier, and the cast throws if the value is another type.
			if (sequence.Values.Length < 2)
			{
				return null;
			}

			var ecFieldId = new ECFieldId();
			var index = 0;

			ecFieldId.FieldType = ((ObjectIdentifier)sequence.Values[index++]).Values;

			return ecFieldId;
		}
	}
}
