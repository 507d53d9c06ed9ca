/*
 * Carries one subscriber change, meaning the affected client and whether it subscribed or
 * unsubscribed, as exchanged on meta channels. JSON conversion goes through Serializer, which
 * writes "client" only when it is set and writes "type" as "subscribe" or "unsubscribe".
 */
using System;

namespace VALMEBEX.WebSync.Subscribers
{
    public class SubscriberChange : Serializable
    {
        #region Private Members

        private SubscribedClient _Client = null;
        private SubscriberChangeType _Type;

        #endregion

        #region Public Members

        public SubscribedClient Client
        {
            get
            {
                return _Client;
            }
            set
            {
                // Each setter marks the object dirty through the inherited IsDirty flag, including
                // when deserialization fills the fields.
                IsDirty = true;
                _Client = value;
            }
        }

        public SubscriberChangeType Type
        {
            get
            {
                return _Type;
            }
            set
            {
                IsDirty = true;
                _Type = value;
            }
        }

        #endregion

        #region Public Methods

        public string ToJson()
        {
            return ToJson(this);
        }

        public static string ToJson(SubscriberChange subscriberChange)
        {
            return Serializer.SerializeSubscriberChange(subscriberChange);
        }

        public static SubscriberChange FromJson(string subscriberChangeJson)
        {
            return Serializer.DeserializeSubscriberChange(subscriberChangeJson);
        }

        #endregion
    }
}
