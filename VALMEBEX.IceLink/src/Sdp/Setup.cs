namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Enumeration of string values for Setup.
    /// </summary>
    public static class Setup
    {
        /// <summary>
        /// Act/pass setup string constant.
        /// </summary>
        public static string ActPass
        {
            // actpass offers either role, active or passive, to the other side.
            get { return "actpass"; }
        }

        /// <summary>
        /// Active setup string constant.
        /// </summary>
        public static string Active
        {
            // Active and passive are the two fixed roles.
            get { return "active"; }
        }

        /// <summary>
        /// Passive setup string constant.
        /// </summary>
        public static string Passive
        {
            get { return "passive"; }
        }
    }
}
