/*
 * Holds a Link and an OfferAnswer reported when an accept step completes, and round-trips through
 * JSON by delegating to Serializer. The instance ToJson forwards to the static overload, so both
 * paths share one serializer call.
 */
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink
{
    public class AcceptCompleteArgs : Dynamic
    {
        public AcceptCompleteArgs()
            : base()
        {

        }

        private Link _Link;
        /// <summary>
        /// Internal setter: outside code can only read it.
        /// </summary>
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

        public string ToJson()
        {
            return AcceptCompleteArgs.ToJson(this);
        }

        public static string ToJson(AcceptCompleteArgs acceptCompleteArgs)
        {
            return Serializer.SerializeAcceptCompleteArgs(acceptCompleteArgs);
        }

        public static AcceptCompleteArgs FromJson(string acceptCompleteArgsJson)
        {
            return Serializer.DeserializeAcceptCompleteArgs(acceptCompleteArgsJson);
        }
    }
}
