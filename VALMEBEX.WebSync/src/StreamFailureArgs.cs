/*
 * Stream failure arguments that add a publicly settable ConnectArgs property to BaseFailureArgs.
 */
namespace VALMEBEX.WebSync
{
    public class StreamFailureArgs : BaseFailureArgs
    {
        #region Properties            

        /// <summary>
        /// The connection arguments.
        /// </summary>
        public ConnectArgs ConnectArgs { get; set; }

        #endregion
    }
}
