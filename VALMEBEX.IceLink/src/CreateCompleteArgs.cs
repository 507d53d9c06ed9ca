/*
 * Holds the Link reported when a create step completes and converts to and from JSON through
 * Serializer; the instance ToJson forwards to the static overload.
 */
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink
{
    public class CreateCompleteArgs : Dynamic
    {
        public CreateCompleteArgs()
            : base()
        {

        }

        private Link _Link;
        /// <summary>
        /// Only code in this assembly can assign the Link.
        /// </summary>
        public Link Link
        {
            get { return _Link; }
            internal set { _Link = value; }
        }

        public string ToJson()
        {
            return CreateCompleteArgs.ToJson(this);
        }

        public static string ToJson(CreateCompleteArgs createCompleteArgs)
        {
            return Serializer.SerializeCreateCompleteArgs(createCompleteArgs);
        }

        public static CreateCompleteArgs FromJson(string createCompleteArgsJson)
        {
            return Serializer.DeserializeCreateCompleteArgs(createCompleteArgsJson);
        }
    }
}
