namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Enumeration of strings for Origin.NetworkType values.
    /// </summary>
    public static class NetworkType
    {
        /// <summary>
        /// Internet network type string constant.
        /// </summary>
        public static string Internet
        {
            // "IN" is the only network type defined here and is the one Origin writes by default.
            get { return "IN"; }
        }
    }
}
