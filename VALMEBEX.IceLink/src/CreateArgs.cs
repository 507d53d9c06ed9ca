/*
 * Carries three callbacks for a create operation, one each for success, failure and completion,
 * and converts instances to and from JSON by handing off to Serializer.
 */
using System;

namespace VALMEBEX.IceLink {
    public class CreateArgs : Dynamic {
        public CreateArgs() {
        }

        public SingleAction<CreateSuccessArgs> OnSuccess {
            get;
            set;
        }

        public SingleAction<CreateFailureArgs> OnFailure {
            get;
            set;
        }

        public SingleAction<CreateCompleteArgs> OnComplete {
            get;
            set;
        }

        /// <summary>
        /// Delegates to the static overload, so both entry points share
        /// Serializer.SerializeCreateArgs.
        /// </summary>
        public String ToJson() {
            return CreateArgs.ToJson(this);
        }

        public static String ToJson(CreateArgs createArgs) {
            return Serializer.SerializeCreateArgs(createArgs);
        }

        public static CreateArgs FromJson(String createArgsJson) {
            return Serializer.DeserializeCreateArgs(createArgsJson);
        }
    }
}
