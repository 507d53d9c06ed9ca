/*
 * Carries a Link, an OfferAnswer and the Exception from a failed accept step, and converts to and
 * from JSON through Serializer. The properties can be set only from inside this assembly, so
 * outside code receives them already filled in.
 */
using System;
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink
{
    public class AcceptFailureArgs : Dynamic
    {
        public AcceptFailureArgs()
            : base()
        {

        }

        private Link _Link;
        public Link Link
        {
            get { return _Link; }
            internal set { _Link = value; }
        }

        private OfferAnswer _OfferAnswer;
        public OfferAnswer OfferAnswer
        {
            get { return _OfferAnswer; }
            internal set { _OfferAnswer = value; }
        }

        private Exception _Exception;
        /// <summary>
        /// The failure cause is kept as a live Exception object; whether it survives the JSON round
        /// trip is decided by Serializer.
        /// </summary>
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }

        public string ToJson()
        {
            return AcceptFailureArgs.ToJson(this);
        }

        public static string ToJson(AcceptFailureArgs acceptFailureArgs)
        {
            return Serializer.SerializeAcceptFailureArgs(acceptFailureArgs);
        }

        public static AcceptFailureArgs FromJson(string acceptFailureArgsJson)
        {
            return Serializer.DeserializeAcceptFailureArgs(acceptFailureArgsJson);
        }
    }
}
