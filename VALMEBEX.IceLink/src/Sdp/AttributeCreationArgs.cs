/*
 * Carries an attribute value to a factory, trimming surrounding whitespace and leaving null as
 * null.
 */
using System;

namespace VALMEBEX.IceLink.Sdp
{
    internal class AttributeCreationArgs
    {
        public string Value { get; private set; }

        public AttributeCreationArgs(string value)
        {
            if (value != null)
            {
                value = value.Trim();
            }
            Value = value;
        }
    }
}
