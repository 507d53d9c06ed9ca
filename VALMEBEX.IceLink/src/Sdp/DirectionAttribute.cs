namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// A stream direction attribute: sendrecv, recvonly, sendonly, inactive.
    /// </summary>
    public abstract class DirectionAttribute : Attribute
    {
        /// <summary>
        /// The direction. See <see cref="IceLink.StreamDirection" />.
        /// </summary>
        public abstract StreamDirection StreamDirection { get; }

        /// <summary>
        /// Generates a direction attribute.
        /// </summary>
        /// <param name="direction">The direction to generate a direction attribute toward.</param>
        /// <returns>A direction attribute corresponding to the direction.</returns>
        public static DirectionAttribute GenerateDirectionAttribute(StreamDirection direction)
        {
            // Unset is treated as Inactive so a direction line is always produced; only Unset is
            // logged.
            if (direction == IceLink.StreamDirection.Inactive || direction == IceLink.StreamDirection.Unset)
            {
                if (direction == IceLink.StreamDirection.Unset)
                {
                    Log.Debug("Attempted to create Sdp Direction attribute with unset direction. Creating Inactive direction attribute instead.");
                }

                return new InactiveAttribute();
            }

            if (direction == IceLink.StreamDirection.SendOnly)
            {
                return new SendOnlyAttribute();
            }

            if (direction == IceLink.StreamDirection.ReceiveOnly)
            {
                return new ReceiveOnlyAttribute();
            }

            if (direction == IceLink.StreamDirection.SendReceive)
            {
                return new SendReceiveAttribute();
            }

            // Reached only for a direction value not handled above.
            throw new System.Exception("Unexpected Sdp.StreamDirection");
        }
    }
}
