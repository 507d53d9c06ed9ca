/*
 * Bundles an SRTP key and salt with a protection profile held in both string and numeric form;
 * each constructor derives the missing form through ProtectionProfile, so an unknown string gives
 * code 0 and an unknown code gives a null string.
 */
namespace VALMEBEX.IceLink.Srtp
{
    /// <summary>
    /// Holds parameters for SRTP protection.
    /// </summary>
    internal class ProtectionParameters
    {
        public string ProtectionProfileString { get; private set; }
        public int ProtectionProfileCode { get; private set; }
        public DataBuffer Key { get; private set; }
        public DataBuffer Salt { get; private set; }

        public ProtectionParameters(string protectionProfileString, DataBuffer key, DataBuffer salt)
        {
            ProtectionProfileString = protectionProfileString;
            ProtectionProfileCode = ProtectionProfile.ProtectionProfileCodeFromString(protectionProfileString);
            Key = key;
            Salt = salt;
        }

        public ProtectionParameters(int protectionProfileCode, DataBuffer key, DataBuffer salt)
        {
            ProtectionProfileCode = protectionProfileCode;
            ProtectionProfileString = ProtectionProfile.ProtectionProfileStringFromCode(protectionProfileCode);
            Key = key;
            Salt = salt;
        }
    }
}
