using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a service operation.
    /// </summary>
    public class ServiceArgs : BaseInputArgs
    {
        #region Properties

        internal string _Channel;

        /// <summary>
        /// Channel of the service.
        /// </summary>
        public string Channel
        {
            // A null channel is let through here; the client refuses it when the call is made.
            get { return _Channel; }
            set { _Channel = SharedGetChannel(SharedSetChannel(value)); }
        }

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
        public SingleAction<ServiceCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<ServiceSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<ServiceFailureArgs> OnFailure { get; set; }

        #endregion
    }
}
