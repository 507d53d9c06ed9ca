using System;
using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// An internal entity that represents a notification from a WebSync server.
    /// </summary>
    public class Notification : BaseMessage
    {
        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public Notification()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>        
        /// <param name="clientId">The client id for the notification.</param>        
        public Notification(Guid clientId)
        {
            ClientId = clientId;
        }

        /// <summary>
        /// Constructor
        /// </summary>        
        /// <param name="clientId">The client id for the notification.</param>        
        /// <param name="dataJson">The data contained within the notification in JSON format.</param>
        public Notification(Guid clientId, string dataJson) : this(clientId, dataJson, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>        
        /// <param name="clientId">The client id for the notification.</param>        
        /// <param name="dataBytes">The data contained within the notification in binary format.</param>
        public Notification(Guid clientId, byte[] dataBytes) : this(clientId, dataBytes, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>        
        /// <param name="clientId">The client id for the notification.</param>        
        /// <param name="dataJson">The data contained within the notification in JSON format.</param>
        /// <param name="tag">A network transmission tag that can be used to optimize bandwidth.</param>
        public Notification(Guid clientId, string dataJson, string tag)
        {
            ClientId = clientId;
            DataJson = dataJson;
            Tag = tag;
        }

        /// <summary>
        /// Constructor
        /// </summary>        
        /// <param name="clientId">The client id for the notification.</param>        
        /// <param name="dataBytes">The data contained within the notification in binary format.</param>
        /// <param name="tag">A network transmission tag that can be used to optimize bandwidth.</param>
        public Notification(Guid clientId, byte[] dataBytes, string tag)
        {
            ClientId = clientId;
            DataBytes = dataBytes;
            Tag = tag;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The client id for the notification.
        /// </summary>
        public Guid ClientId
        {
            get
            {
                // An absent or unreadable client id reads as Guid.Empty rather than null.
                Guid? clientId = Serializer.DeserializeGuid(GetExtensionValueJson(NotifyClientIdExtensionName));
                return clientId.HasValue ? clientId.Value : Guid.Empty;
            }
            set
            {
                // Stored as an extension value, and the message is marked dirty so it is
                // reserialized.
                SetExtensionValueJson(NotifyClientIdExtensionName, Serializer.SerializeGuid(value), false);
                IsDirty = true;
            }
        }

        /// <summary>
        /// A network transmission tag that is used to detect similar messages in groups of transmission so that they
        /// do not need to be re-sent to the client.  A common example of usage for this would be high frequency stock
        /// pricing notifications.
        /// </summary>
        public string Tag
        {
            get
            {
                return Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName));
            }
            set
            {
                // Stored as an extension and marks the message dirty so the change is
                // reserialized.
                SetExtensionValueJson(TagExtensionName, Serializer.SerializeString(value), false);
                IsDirty = true;
            }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Serializes to a string.
        /// </summary>
        /// <returns>The serialized string.</returns>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Serializes a <see cref="Notification"/> object instance to a JSON string.
        /// </summary>
        /// <param name="notification">The <see cref="Notification"/> object instance.</param>
        /// <returns>The JSON string.</returns>
        public static string ToJson(Notification notification)
        {
            return Serializer.SerializeNotification(notification);
        }

        /// <summary>
        /// Deserializes a <see cref="Notification" /> object instance from a JSON string.
        /// </summary>
        /// <param name="notificationJson">The JSON string.</param>
        /// <returns>The <see cref="Notification"/> object instance.</returns>
        public static Notification FromJson(string notificationJson)
        {
            return Serializer.DeserializeNotification(notificationJson);
        }

        /// <summary>
        /// Serializes a <see cref="T:Notification[]"/> object instance to a JSON string.
        /// </summary>
        /// <param name="notifications">The <see cref="T:Notification[]"/> object instance.</param>
        /// <returns>The JSON string.</returns>
        public static string ToJsonMultiple(Notification[] notifications)
        {
            return Serializer.SerializeNotificationArray(notifications);
        }

        /// <summary>
        /// Deserializes a <see cref="T:Notification[]"/> object instance from a JSON string.
        /// </summary>
        /// <param name="notificationsJson">The JSON string.</param>
        /// <returns>The <see cref="T:Notification[]"/> object instance.</returns>
        public static Notification[] FromJsonMultiple(string notificationsJson)
        {
            return Serializer.DeserializeNotificationArray(notificationsJson);
        }

        /// <summary>
        /// Converts a <see cref="Notification"/> object to a <see cref="Message"/> object.
        /// </summary>
        /// <param name="notification">The <see cref="Notification"/> object.</param>
        /// <returns>The <see cref="Message"/> object.</returns>
        public static Message ToMessage(Notification notification)
        {
            // Null in gives null out, so the array conversions can pass null entries through.
            if (notification == null)
            {
                return null;
            }

            // Sent on the notify meta channel; only the JSON payload is copied, so binary-only
            // data must already be reflected in DataJson.
            return new Message("/meta/notify")
            {
                NotifyClientId = notification.ClientId,
                Successful = notification.Successful,
                Error = notification.Error,
                Timestamp = notification.Timestamp,
                DataJson = notification.DataJson,
                Extensions = notification.Extensions
            };
        }

        /// <summary>
        /// Converts a <see cref="Message"/> object to a <see cref="Notification"/> object.
        /// </summary>
        /// <param name="message">The <see cref="Message"/> object.</param>
        /// <returns>The <see cref="Notification"/> object.</returns>
        public static Notification FromMessage(Message message)
        {
            // Null in gives null out.
            if (message == null)
            {
                return null;
            }

            // Throws if the message has no notify client id, since the nullable is read directly.
            return new Notification()
            {
                ClientId = message.NotifyClientId.Value,
                Successful = message.Successful,
                Error = message.Error,
                Timestamp = message.Timestamp,
                DataJson = message.DataJson,
                Extensions = message.Extensions
            };
        }

        /// <summary>
        /// Converts a <see cref="Notification"/> array to a <see cref="Message"/> array.
        /// </summary>
        /// <param name="notifications">The <see cref="Notification"/> array.</param>
        /// <returns>The <see cref="Message"/> array.</returns>
        public static Message[] ToMessages(Notification[] notifications)
        {
            if (notifications == null)
            {
                return null;
            }

            // Output keeps the input's length and order, with null entries mapped to null.
            Message[] messages = new Message[notifications.Length];
            for (int i = 0; i < notifications.Length; i++)
            {
                messages[i] = ToMessage(notifications[i]);
            }
            return messages;
        }

        /// <summary>
        /// Converts a <see cref="Message"/> array to a <see cref="Notification"/> array.
        /// </summary>
        /// <param name="messages">The <see cref="Message"/> array.</param>
        /// <returns>The <see cref="Notification"/> array.</returns>
        public static Notification[] FromMessages(Message[] messages)
        {
            if (messages == null)
            {
                return null;
            }

            // Output keeps the input's length and order; one message without a notify client id
            // makes the whole conversion throw.
            Notification[] notifications = new Notification[messages.Length];
            for (int i = 0; i < messages.Length; i++)
            {
                notifications[i] = FromMessage(messages[i]);
            }
            return notifications;
        }

        #endregion
    }
}
