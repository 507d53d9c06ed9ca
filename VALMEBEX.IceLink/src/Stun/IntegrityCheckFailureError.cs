using System;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Represents a STUN integrity check failure error.
    /// </summary>
    public class IntegrityCheckFailureError : Error
    {
        /// <summary>
        /// Overridden method returning a detailed description of the error.
        /// </summary>
        /// <returns>Error description.</returns>
        public override string GetDescription()
        {
            string d = Code.ToString();
            // A null message is replaced here and stored, so the text is set once and later calls
            // reuse it.
            if (Message == null)
            {
                Message = "Server responded with 431 Integrity Check Failure.";
            }
            string m = Message;
            // The result is the library error code followed by the message text, not the STUN code
            // 431.
            return d + " " + m.Trim();
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public IntegrityCheckFailureError()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes an instance of IntegrityCheckFailureError.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public IntegrityCheckFailureError(string message)
            : base(ErrorCode.StunIntegrityCheckFailure, message)
        {
        }
    }
}
