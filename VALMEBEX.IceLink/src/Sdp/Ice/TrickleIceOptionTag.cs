using System;

using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Sdp.Ice
{
    /// <summary>
    /// A trickle ICE option tag.
    /// </summary>
    public class TrickleIceOptionTag : OptionTag
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public TrickleIceOptionTag()
            : base()
        {
            // Sets the kind after the base constructor runs, so this tag always reports Trickle.
            Type = OptionTagType.Trickle;
        }

        /// <summary>
        /// The trickle option tag.
        /// </summary>
        /// <returns>"trickle"</returns>
        public override string ToString()
        {
            // Returns the shared constant, so the text always matches OptionTag.Trickle.
            return OptionTag.Trickle;
        }
    }
}
