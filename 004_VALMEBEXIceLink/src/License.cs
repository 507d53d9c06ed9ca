using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The licence check that guards the TURN server (TurnServer calls CheckKey first). No licence
    /// key exists for this build and none is made, so the check always refuses.
    /// </summary>
    public static class License
    {
        /// <summary>
        /// Checks the licence key; throws, because no key is installed.
        /// </summary>
        public static void CheckKey()
        {
            throw new Exception("No licence key is installed, so this feature cannot be used.");
        }
    }
}
