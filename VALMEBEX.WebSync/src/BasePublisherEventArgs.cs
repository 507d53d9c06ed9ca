/*
 * Abstract base for publisher event arguments, holding only a settable Publisher reference.
 */
namespace VALMEBEX.WebSync
{
    public abstract class BasePublisherEventArgs
    {
        #region Public

        /// <summary>
        /// The publisher.
        /// </summary>
        public Publisher Publisher { get; set; } 

        #endregion
    }
}
