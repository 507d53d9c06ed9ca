/*
 * Stores SDP attributes grouped by AttributeType, with one list per type kept in insertion order,
 * so a type can hold several attributes. Lookups return copies or the first entry, replacement
 * discards every entry of a type, and removal drops a type's key once its list becomes empty.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sdp
{
    internal class AttributeCollection
    {
        #region Members

        /// <summary>
        /// Key is AttributeType.ToString(); the methods here never leave an empty list under a key,
        /// because Remove(Attribute) deletes the key when its list empties.
        /// </summary>
        Dictionary<string, List<Attribute>> _Attributes = new Dictionary<string, List<Attribute>>();
        
        #endregion

        #region Methods

        /// <summary>
        /// Duplicates are kept; adding the same instance twice stores it twice.
        /// </summary>
        public void AddAttribute(Attribute attribute)
        {
            string name = attribute.AttributeType.ToString();

            List<Attribute> attributes = null;
            if (!_Attributes.TryGetValue(name, out attributes))
            {
                attributes = new List<Attribute>();
                attributes.Add(attribute);
                _Attributes.Add(name, attributes);
            }
            else
            {
                attributes.Add(attribute);
            }
        }

        public bool Remove(AttributeType attributeType)
        {
            return _Attributes.Remove(attributeType.ToString());
        }

        /// <summary>
        /// List.Remove takes out only the first equal entry, so a duplicated instance needs one
        /// call per copy; returns false when the type or the instance is absent.
        /// </summary>
        public bool Remove(Attribute attribute)
        {
            bool removed = false;
            List<Attribute> attributes = null;
            if (_Attributes.TryGetValue(attribute.AttributeType.ToString(), out attributes))
            {
                if (attributes != null)
                {
                    removed = attributes.Remove(attribute);
                    if (attributes.Count == 0)
                    {
                        _Attributes.Remove(attribute.AttributeType.ToString());
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// All earlier attributes of this type are discarded, leaving exactly this one.
        /// </summary>
        public void ReplaceAttribute(Attribute attribute)
        {
            AttributeType attributeType = attribute.AttributeType;
            _Attributes.Remove(attributeType.ToString());

            List<Attribute> attributes = new List<Attribute>();
            attributes.Add(attribute);
            _Attributes.Add(attributeType.ToString(), attributes);
        }

        /// <summary>
        /// Returns the earliest attribute added for the type, since lists keep insertion order.
        /// </summary>
        public bool TryGetAttribute(AttributeType type, out Attribute attribute)
        {
            Attribute[] attributes = null;
            if (TryGetAttributes(type, out attributes))
            {
                if (attributes.Length > 0)
                {
                    attribute = attributes[0];
                    return true;
                }
                else
                {
                    attribute = null;
                    return false;
                }
            }
            else
            {
                attribute = null;
                return false;
            }
        }

        /// <summary>
        /// Copies into a new array, so callers cannot change the stored list; on a miss the out
        /// value is an empty array, not null.
        /// </summary>
        public bool TryGetAttributes(AttributeType type, out Attribute[] attributes)
        {
            List<Attribute> list = null;
            if (_Attributes.TryGetValue(type.ToString(), out list))
            {
                int length = list.Count;
                attributes = new Attribute[length];
                for (int i = 0; i < length; i++)
                {
                    attributes[i] = list[i];
                }
                return true;
            }
            else
            {
                attributes = new Attribute[0];
                return false;
            }
        }

        /// <summary>
        /// Within a type, entries keep insertion order; the order of the types follows Dictionary
        /// enumeration, which the class does not control.
        /// </summary>
        public Attribute[] ToArray()
        {
            var list = new List<Attribute>();
            foreach (List<Attribute> attributes in _Attributes.Values)
            {
                list.AddRange(attributes);
            }
            return list.ToArray();
        }

        #endregion
    }
}
