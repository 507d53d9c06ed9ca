using System.Security.Principal;

namespace VALMEBEX.WebSync
{
    #region Base

    /// <summary>
    /// Base for all complete event handlers.
    /// </summary>
    public abstract class BaseCompleteArgs : BaseOutputArgs
    {
    }

    /// <summary>
    /// Base for all client event args.
    /// </summary>
    public abstract class BaseClientEventArgs
    {
        /// <summary>
        /// The client on which the event occured.
        /// </summary>
        public Client Client { get; set; }
    }

    /// <summary>
    /// Base for all failure event handlers.
    /// </summary>
    public abstract class BaseFailureArgs : BaseOutputArgs
    {
        /// <summary>
        /// Exception details for the failure.
        /// </summary>
        /// <remarks>
        /// Not all failures will have exception details.
        /// </remarks>
        public System.Exception Exception { get; set; }

        /// <summary>
        /// Gets the error code from the exception, if possible; otherwise `-1`.
        /// </summary>
        public int ErrorCode
        {
            // This is computed from Exception on every read, so it changes whenever Exception is
            // reassigned.
            get { return GetErrorCode(this.Exception); }
        }

        /// <summary>
        /// Gets the error message from the exception, if possible; otherwise `null`.
        /// </summary>
        public string ErrorMessage
        {
            get { return GetErrorMessage(this.Exception); }
        }

        /// <summary>
        /// Indicates if the operation should be retried.
        /// </summary>
        /// <remarks>
        /// For undefined or user defined errors, this will be false; for recoverable system errors, this will be true.
        /// </remarks>
        public bool Retry { get; set; }

        /// <summary>
        /// Any exception thrown while splitting or parsing is swallowed, so this getter never
        /// throws and falls back to -1.
        /// </summary>
        internal static int GetErrorCode(System.Exception exception)
        {
            int result = -1;

            try
            {
                // Both conditions must hold before parsing: a null or empty message, or one
                // without "::", leaves the result at -1. For example, "401::Unauthorized" yields
                // 401.
                if ((exception != null) && (string.IsNullOrEmpty(exception.Message) == false) && (exception.Message.IndexOf("::") > -1))
                {
                    string sCode = Splitter.Split(exception.Message, "::")[0];
                    // A prefix that is not an integer, such as "abc::x", resets the result to -1,
                    // because the failed parse may have overwritten the out value.
                    if (ParseAssistant.TryParseIntegerValue(sCode, out result) == false)
                    {
                        result = -1;
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Returns null for a null exception or an empty message. Errors during splitting are
        /// swallowed and also give null.
        /// </summary>
        internal static string GetErrorMessage(System.Exception exception)
        {
            string sMessage = null;

            try
            {
                if ((exception != null) && (string.IsNullOrEmpty(exception.Message) == false))
                {
                    // Only the second segment after "::" is kept, so "401::Bad::Thing" gives
                    // "Bad"; text after a second separator is dropped.
                    if (exception.Message.IndexOf("::") > -1)
                    {
                        sMessage = Splitter.Split(exception.Message, "::")[1];
                    }
                    else
                    {
                        // A message with no "::" separator is returned whole, so ErrorMessage can
                        // be non-null while ErrorCode is -1.
                        sMessage = exception.Message;
                    }
                }
            }
            catch
            {
            }

            return sMessage;
        }
    }

    /// <summary>
    /// Base for all success event args.
    /// </summary>
    public abstract class BaseSuccessArgs : BaseOutputArgs
    {
    }

    #endregion
}
