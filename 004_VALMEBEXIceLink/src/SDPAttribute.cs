using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A creation argument.
    /// </summary>
    internal class SDPAttributeCreationArgs
    {
        /// <summary>
        /// Create the creation arguments.
        /// </summary>
        /// <param name="value">The value string.</param>
        public SDPAttributeCreationArgs(string value)
        {
            // Surrounding whitespace is trimmed once here, so every creation delegate gets a
            // trimmed value; null is passed through unchanged.
            if (value != null) 
            { 
                value = value.Trim();
            }

            Value = value; 
        }

        /// <summary>
        /// The value string.
        /// </summary>
        public string Value
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// A creation registration.
    /// </summary>
    internal class SDPAttributeRegistration
    {
        /// <summary>
        /// Create the registration object.
        /// </summary>
        /// <param name="name">The attribute name.</param>
        /// <param name="sessionLevel">Whether the attribute can be at the session level.</param>
        /// <param name="mediaLevel">Whether the attribute can be at the media level.</param>
        /// <param name="creationDelegate">The creation delegate to use.</param>
        public SDPAttributeRegistration(string name, bool sessionLevel, bool mediaLevel, SDPAttributeCreationDelegate creationDelegate)
        {
            // The two level flags record where the attribute may appear; this class does not
            // enforce them.
            Name = name;
            SessionLevel = sessionLevel;
            MediaLevel = mediaLevel;
            CreationDelegate = creationDelegate;
        }

        /// <summary>
        /// The attribute name.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the attribute can be at the session level.
        /// </summary>
        public bool SessionLevel
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the attribute can be at the media level.
        /// </summary>
        public bool MediaLevel
        {
            get;
            set;
        }

        /// <summary>
        /// The creation delegate to use.
        /// </summary>
        public SDPAttributeCreationDelegate CreationDelegate
        {
            get;
            set;
        }
    }
}
