/*
 * Models curve domain parameters in one of three ASN.1 forms: a named-curve object identifier, an
 * explicit sequence (version, field id, curve, base point, order, optional cofactor), or a null.
 * ToAsn1 chooses the form from the fields that are set. FromAsn1 chooses it from the type of the
 * incoming value.
 */
using System.Collections.Generic;
using System.Linq;
using Any = VALMEBEX.IceLink.ASN1Any;
using Integer = VALMEBEX.IceLink.ASN1Integer;
using Null = VALMEBEX.IceLink.ASN1Null;
using ObjectIdentifier = VALMEBEX.IceLink.ASN1ObjectIdentifier;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    internal class ECParameters
    {
        public long[] NamedCurve { get; set; }

        public ECFieldId FieldId { get; set; }

        public ECCurve Curve { get; set; }

        public ECPoint BasePoint { get; set; }

        public long Order { get; set; }

        public long? Cofactor { get; set; }

        public ECParameters()
        {

        }

        public ECParameters(long[] namedCurve)
        {
            this.NamedCurve = namedCurve;
        }

        public ECParameters(ECFieldId fieldId, ECCurve curve, ECPoint basePoint, long order)
        {
            this.FieldId = fieldId;
            this.Curve = curve;
            this.BasePoint = basePoint;
            this.Order = order;
        }

        public Any ToAsn1()
        {
            // A named curve takes priority: when NamedCurve is set, the explicit fields are not
            // written even if they are also present.
            if (NamedCurve != null)
            {
                return new ObjectIdentifier(NamedCurve);
            }
            else if (Curve != null)
            {
                // The explicit form is chosen whenever Curve is set, and FieldId and BasePoint are
                // then dereferenced, so they must be set too.
                var valueList = new List<Any>();
                // The version is written as 1, which is the only version FromAsn1 accepts.
                valueList.Add(new Integer(1));
                valueList.Add(FieldId.ToAsn1());
                valueList.Add(Curve.ToAsn1());
                valueList.Add(BasePoint.ToAsn1());
                valueList.Add(new Integer(Order));
                if (Cofactor != null)
                {
                    valueList.Add(new Integer(Cofactor.Value));
                }
                return new Sequence(valueList.ToArray());
            }
            // With neither NamedCurve nor Curve set, the parameters encode as ASN.1 null.
            return new Null();
        }

        public static ECParameters FromAsn1(ASN1Any any)
        {
            var objId = any as ObjectIdentifier;
            if (objId != null)
            {
                return new ECParameters(objId.Values);
            }
            
            var seq = any as Sequence;
            if (seq != null)
            {
                // Fewer than five elements, or a version other than 1 below, returns null.
                if (seq.Values.Length < 5) return null;
	        
                int i = 0;
                var version = (seq.Values[i++] as Integer).LongValue;
                if (version != 1) return null;
                var fieldId = ECFieldId.FromAsn1(seq.Values[i++]);
                var curve = ECCurve.FromAsn1(seq.Values[i++]);
                var basePoint = ECPoint.FromAsn1(seq.Values[i++]);
                var order = (seq.Values[i++] as Integer).LongValue;
                var parameters = new ECParameters(fieldId, curve, basePoint, order);
                if (seq.Values.Length > i)
                {
                    parameters.Cofactor = (seq.Values[i++] as Integer).LongValue;
                }
                return parameters;
            }
            
            // Any other value type, such as a null, gives an empty instance, which ToAsn1 would
            // encode back as null.
            return new ECParameters();
        }
    }
}
