using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Ice
{
    /// <summary>
    /// Role conflict error.
    /// </summary>
    public class RoleConflictError : Error
    {
        #region Properties

        /// <summary>
        /// The controlled attribute, if any.
        /// </summary>
        public ControlledAttribute IceControlled { get; private set; }

        /// <summary>
        /// The controlling attribute, if any.
        /// </summary>
        public ControllingAttribute IceControlling { get; private set; }

        #endregion

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            var description = Code.ToString();
            if (Message == null)
            {
                // A null message is replaced with this default, which is kept in Message.
                Message = "Server responded with 487 Role Conflict.";
            }
            description += " " + Message.Trim();
            // Each role attribute's value is appended only when that attribute is present; if both
            // are null, only the message remains.
            if (IceControlling != null)
            {
                description += string.Format(" Ice Controlling attribute: {0}", IceControlling.Value.ToString());
            }
            if (IceControlled != null)
            {
                description += string.Format(" Ice Controlled attribute: {0}", IceControlled.Value.ToString());
            }
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="iceControlled"></param>
        /// <param name="iceControlling"></param>
        public RoleConflictError(ControlledAttribute iceControlled, ControllingAttribute iceControlling)
            : this(null, iceControlled, iceControlling)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="iceControlled"></param>
        /// <param name="iceControlling"></param>
        public RoleConflictError(string message, ControlledAttribute iceControlled, ControllingAttribute iceControlling)
            : base(ErrorCode.StunIceRoleConflict, message)
        {
            // Either attribute may be null, and the description skips whichever one is missing.
            IceControlled = iceControlled;
            IceControlling = iceControlling;
        }
    }
}
