/*
 * Reports a successful accept step as a Link and an OfferAnswer, readable everywhere but assigned
 * only inside this assembly. JSON conversion in both directions is handed to Serializer, with the
 * instance ToJson routed through the static one.
 */
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink
{
    public class AcceptSuccessArgs : Dynamic
    {
        public AcceptSuccessArgs()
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

        public string ToJson()
        {
            return AcceptSuccessArgs.ToJson(this);
        }

        public static string ToJson(AcceptSuccessArgs acceptSuccessArgs)
        {
            return Serializer.SerializeAcceptSuccessArgs(acceptSuccessArgs);
        }

        /// <summary>
        /// Returns whatever Serializer builds from the string.
        /// </summary>
        public static AcceptSuccessArgs FromJson(string acceptSuccessArgsJson)
        {
            return Serializer.DeserializeAcceptSuccessArgs(acceptSuccessArgsJson);
        }
    }
}
