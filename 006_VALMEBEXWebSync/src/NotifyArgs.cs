using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a notify operation.
    /// </summary>
    public class NotifyArgs : BaseInputArgs
    {
        #region Properties

        internal string _DataJson;
        internal byte[] _DataBytes;

        /// <summary>
        /// Data in JSON.
        /// </summary>
        public string DataJson
        {
            get { return _DataJson; }
            set
            {
                if (value != null && !Serializer.IsValidJson(value))
                {
                    throw new Exception("The value is not valid JSON.");
                }
                _DataJson = value;
            }
        }

        /// <summary>
        /// Complete event handler.
        /// </summary>
        public SingleAction<NotifyCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<NotifySuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<NotifyFailureArgs> OnFailure { get; set; }

        #endregion
    }
}
