/*
 * Wraps an SDP setup attribute value as a plain string: FromValue stores the text as given and
 * GetValue returns it unchanged.
 */
namespace VALMEBEX.IceLink
{
    public class SDPSetupAttribute : SDPAttribute
    {
        public SDPSetupAttribute(string setup)
        {
            this.Setup = setup;
        }

        public string Setup { get; private set; }

        public static SDPSetupAttribute FromValue(string value)
        {
            return new SDPSetupAttribute(value);
        }

        internal override string GetValue()
        {
            return this.Setup;
        }
    }
}
