/*
 * Reports a successful create step as a Link plus an OfferAnswer, both assigned only inside this
 * assembly, and hands JSON conversion in both directions to Serializer; the instance ToJson routes
 * through the static overload.
 */
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink
{
    public class CreateSuccessArgs : Dynamic
    {
        public CreateSuccessArgs()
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
            return CreateSuccessArgs.ToJson(this);
        }

        public static string ToJson(CreateSuccessArgs createSuccessArgs)
        {
            return Serializer.SerializeCreateSuccessArgs(createSuccessArgs);
        }

        /// <summary>
        /// Returns whatever Serializer builds from the JSON string; no checking happens here.
        /// </summary>
        public static CreateSuccessArgs FromJson(string createSuccessArgsJson)
        {
            return Serializer.DeserializeCreateSuccessArgs(createSuccessArgsJson);
        }
    }
}
