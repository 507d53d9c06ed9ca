/*
 * Holds one registry entry: the SDP name matched by Attribute.CreateAttribute, whether the
 * attribute is allowed at session and media level, and the factory that builds it.
 */
using System;

namespace VALMEBEX.IceLink.Sdp
{
    internal class AttributeRegistration
    {
        public string Name { get; set; }
        public bool SessionLevel { get; set; }
        public bool MediaLevel { get; set; }
        public Function1<AttributeCreationArgs, Attribute> CreationDelegate { get; set; }

        public AttributeRegistration(string name, bool sessionLevel, bool mediaLevel, Function1<AttributeCreationArgs, Attribute> creationDelegate)
        {
            Name = name;
            SessionLevel = sessionLevel;
            MediaLevel = mediaLevel;
            CreationDelegate = creationDelegate;
        }
    }
}
