/*
 * Supplies the three SDP setup role strings, actpass, active and passive, as fixed lowercase text.
 */
namespace VALMEBEX.IceLink
{
    public static class SDPSetup
    {
        public static string ActPass
        {
            get
            {
                return "actpass";
            }
        }

        public static string Active
        {
            get
            {
                return "active";
            }
        }

        public static string Passive
        {
            get
            {
                return "passive";
            }
        }
    }
}
