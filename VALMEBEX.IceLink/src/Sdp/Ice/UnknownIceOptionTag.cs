namespace VALMEBEX.IceLink.Sdp.Ice
{
    /// <summary>
    /// An ICE option tag that this library does not know; its text is kept as given.
    /// </summary>
    public class UnknownIceOptionTag : OptionTag
    {
        private readonly string _Tag;

        /// <summary>
        /// Creates an unknown option tag.
        /// </summary>
        public UnknownIceOptionTag(string tag)
        {
            Type = OptionTagType.Unknown;
            _Tag = tag;
        }

        /// <summary>
        /// The tag as given.
        /// </summary>
        public override string ToString()
        {
            return _Tag;
        }
    }
}
