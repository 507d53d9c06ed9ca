/*
 * Describes a failed create step with its Link and the Exception raised, both assigned only inside
 * this assembly. JSON conversion is delegated to Serializer, the instance ToJson going through the
 * static one.
 */
using System;
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink
{
    public class CreateFailureArgs : Dynamic
    {
        public CreateFailureArgs()
            : base()
        {

        }

        private Link _Link;
        public Link Link
        {
            get { return _Link; }
            internal set { _Link = value; }
        }

        private Exception _Exception;
        /// <summary>
        /// Holds the failure cause as a live Exception object rather than as text.
        /// </summary>
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }

        public string ToJson()
        {
            return CreateFailureArgs.ToJson(this);
        }

        public static string ToJson(CreateFailureArgs createFailureArgs)
        {
            return Serializer.SerializeCreateFailureArgs(createFailureArgs);
        }

        public static CreateFailureArgs FromJson(string createFailureArgsJson)
        {
            return Serializer.DeserializeCreateFailureArgs(createFailureArgsJson);
        }
    }
}
