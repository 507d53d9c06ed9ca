/*
 * Converts the WebSync message types to and from JSON text: messages, records, advice,
 * subscriptions, publications, notifications and client descriptors. Each type has a public
 * Serialize/Deserialize pair that hands the work to the core VALMEBEX.Serializer along with
 * per-type callbacks. A serialize callback fills a name-to-JSON dictionary with the members to
 * write, a create function builds a fresh instance, and a deserialize callback receives one member
 * name and its JSON text and sets the matching property. Nested types are handled by callbacks
 * calling the inner type's public methods, so a message pulls in advice, records, extensions and
 * timestamps in turn. Enum values and timestamps are converted by hand-written string mappings.
 */
namespace VALMEBEX.WebSync
{
	#region

	using System;
	using System.Collections.Generic;

	#endregion

	/// <summary>
	/// Every member is static. The code inside refers to itself as Serializer and to the core
	/// serializer, which has the same simple name, as VALMEBEX.Serializer, so the qualified names
	/// must stay distinct when editing.
	/// </summary>
	internal class Serializer
	{
		#region Initializations

		/// <summary>
		/// These fields hold the callbacks as the core serializer's SerializeCallback,
		/// EmptyFunction and DeserializeCallback delegate types and are never reassigned in this
		/// class. The Subscription, Message, Record, Advice, Publication and Notification methods
		/// pass these fields, while the bound-record, client and extension methods pass method
		/// groups directly. Each initializer only names a method, so their textual order doesn't
		/// matter.
		/// </summary>
		private static SerializeCallback<Dictionary<String, Record>> serializeBoundRecordsCallback =
			SerializeBoundRecordsCallback;

		private static EmptyFunction<Dictionary<String, Record>> createBoundRecordsCallback = CreateBoundRecords;

		private static DeserializeCallback<Dictionary<String, Record>> deserializeBoundRecordsCallback =
			DeserializeBoundRecordsCallback;

		private static SerializeCallback<SubscribedClient> serializeSubscribedClientCallback =
			SerializeSubscribedClientCallback;

		private static EmptyFunction<SubscribedClient> createSubscribedClientCallback = CreateSubscribedClient;

		private static DeserializeCallback<SubscribedClient> deserializeSubscribedClientCallback =
			DeserializeSubscribedClientCallback;

		/// <summary>
		/// The ArrayItem fields point at the same methods as the single-item fields, so each array
		/// element is written and read exactly like a standalone object of that type.
		/// </summary>
		private static SerializeCallback<SubscribedClient> serializeSubscribedClientArrayItemCallback =
			SerializeSubscribedClientCallback;

		private static EmptyFunction<SubscribedClient> createSubscribedClientArrayItemCallback = CreateSubscribedClient;

		private static DeserializeCallback<SubscribedClient> deserializeSubscribedClientArrayItemCallback =
			DeserializeSubscribedClientCallback;

		private static SerializeCallback<PublishingClient> serializePublishingClientCallback =
			SerializePublishingClientCallback;

		private static EmptyFunction<PublishingClient> createPublishingClientCallback = CreatePublishingClient;

		private static DeserializeCallback<PublishingClient> deserializePublishingClientCallback =
			DeserializePublishingClientCallback;

		private static SerializeCallback<NotifyingClient> serializeNotifyingClientCallback = SerializeNotifyingClientCallback;

		private static EmptyFunction<NotifyingClient> createNotifyingClientCallback = CreateNotifyingClient;

		private static DeserializeCallback<NotifyingClient> deserializeNotifyingClientCallback =
			DeserializeNotifyingClientCallback;

		private static SerializeCallback<Extensions> serializeExtensionsCallback = SerializeExtensionsCallback;

		private static EmptyFunction<Extensions> createExtensionsCallback = CreateExtensions;

		private static DeserializeCallback<Extensions> deserializeExtensionsCallback = DeserializeExtensionsCallback;

		private static SerializeCallback<Subscription> serializeSubscriptionCallback = SerializeSubscriptionCallback;

		private static EmptyFunction<Subscription> createSubscriptionCallback = CreateSubscription;

		private static DeserializeCallback<Subscription> deserializeSubscriptionCallback = DeserializeSubscriptionCallback;

		private static SerializeCallback<Subscription> serializeSubscriptionArrayItemCallback = SerializeSubscriptionCallback;

		private static EmptyFunction<Subscription> createSubscriptionArrayItemCallback = CreateSubscription;

		private static DeserializeCallback<Subscription> deserializeSubscriptionArrayItemCallback = DeserializeSubscriptionCallback;

		private static SerializeCallback<Message> serializeMessageCallback = SerializeMessageCallback;

		private static EmptyFunction<Message> createMessageCallback = CreateMessage;

		private static DeserializeCallback<Message> deserializeMessageCallback = DeserializeMessageCallback;

		/// <summary>
		/// Gives each of the fifteen member names handled by DeserializeMessageCallback's switch an
		/// index from 0 to 14 in alphabetical order, matching that switch name for name.
		/// </summary>
		private static Dictionary<String, Int32> deserializeMessageCallbackNames = new Dictionary<String, Int32>
		                                                                            {
			                                                                            {"advice", 0},
			                                                                            {"binding", 1},
			                                                                            {"channel", 2},
			                                                                            {"clientId", 3},
			                                                                            {"connectionType", 4},
			                                                                            {"data", 5},
			                                                                            {"error", 6},
			                                                                            {"ext", 7},
			                                                                            {"id", 8},
			                                                                            {"minimumVersion", 9},
			                                                                            {"subscription", 10},
			                                                                            {"successful", 11},
			                                                                            {"supportedConnectionTypes", 12},
			                                                                            {"timestamp", 13},
			                                                                            {
				                                                                            "version",
				                                                                            14
				                                                                            }
		                                                                            };

		/// <summary>
		/// As with the other ArrayItem fields, message arrays reuse the single-message callbacks,
		/// so every rule in SerializeMessageCallback and DeserializeMessageCallback applies per
		/// element.
		/// </summary>
		private static SerializeCallback<Message> serializeMessageArrayItemCallback = SerializeMessageCallback;

		private static EmptyFunction<Message> createMessageArrayItemCallback = CreateMessage;

		private static DeserializeCallback<Message> deserializeMessageArrayItemCallback = DeserializeMessageCallback;

		private static SerializeCallback<Record> serializeRecordCallback = SerializeRecordCallback;

		private static EmptyFunction<Record> createRecordCallback = CreateRecord;

		private static DeserializeCallback<Record> deserializeRecordCallback = DeserializeRecordCallback;

		private static SerializeCallback<Record> serializeRecordArrayItemCallback = SerializeRecordCallback;

		private static EmptyFunction<Record> createRecordArrayItemCallback = CreateRecord;

		private static DeserializeCallback<Record> deserializeRecordArrayItemCallback = DeserializeRecordCallback;

		private static SerializeCallback<Advice> serializeAdviceCallback = SerializeAdviceCallback;

		private static EmptyFunction<Advice> createAdviceCallback = CreateAdvice;

		private static DeserializeCallback<Advice> deserializeAdviceCallback = DeserializeAdviceCallback;

		private static SerializeCallback<BaseAdvice> serializeBaseAdviceCallback = SerializeBaseAdviceCallback;

		private static EmptyFunction<BaseAdvice> createBaseAdviceCallback = CreateBaseAdvice;

		private static DeserializeCallback<BaseAdvice> deserializeBaseAdviceCallback = DeserializeBaseAdviceCallback;

		private static SerializeCallback<Publication> serializePublicationCallback = SerializePublicationCallback;

		private static EmptyFunction<Publication> createPublicationCallback = CreatePublication;

		private static DeserializeCallback<Publication> deserializePublicationCallback = DeserializePublicationCallback;

		private static SerializeCallback<Publication> serializePublicationArrayItemCallback = SerializePublicationCallback;

		private static EmptyFunction<Publication> createPublicationArrayItemCallback = CreatePublication;

		private static DeserializeCallback<Publication> deserializePublicationArrayItemCallback =
			DeserializePublicationCallback;

		private static SerializeCallback<Notification> serializeNotificationCallback = SerializeNotificationCallback;

		private static EmptyFunction<Notification> createNotificationCallback = CreateNotification;

		private static DeserializeCallback<Notification> deserializeNotificationCallback = DeserializeNotificationCallback;

		private static SerializeCallback<Notification> serializeNotificationArrayItemCallback = SerializeNotificationCallback;

		private static EmptyFunction<Notification> createNotificationArrayItemCallback = CreateNotification;

		private static DeserializeCallback<Notification> deserializeNotificationArrayItemCallback =
			DeserializeNotificationCallback;

		#endregion

		#region Core values

		// The message classes call these unqualified, which binds to this class; they forward to the core serializer.
		public static String SerializeString(String value) { return VALMEBEX.Serializer.SerializeString(value); }
		public static String DeserializeString(String valueJson) { return VALMEBEX.Serializer.DeserializeString(valueJson); }
		public static String SerializeGuid(Guid? value) { return VALMEBEX.Serializer.SerializeGuid(value); }
		public static Guid? DeserializeGuid(String valueJson) { return VALMEBEX.Serializer.DeserializeGuid(valueJson); }
		public static Boolean IsValidJson(String json) { return VALMEBEX.Serializer.IsValidJson(json); }

		#endregion

		#region Dictionary<String, Record>

		/// <summary>
		/// Writes one JSON object whose member names are the dictionary keys and whose values are
		/// each record's ValueJson inserted raw. Because of this, the Record objects' own Key and
		/// Private properties are not written.
		/// </summary>
		public static String SerializeBoundRecords(Dictionary<String, Record> boundRecords)
		{
			// This uses SerializeObject rather than the Fast variant used by every other type
			// here.
			return VALMEBEX.Serializer.SerializeObject(boundRecords, Serializer.SerializeBoundRecordsCallback);
		}

		internal static void SerializeBoundRecordsCallback(Dictionary<String, Record> boundRecords,
		                                                   Dictionary<String, String> jsonObject)
		{
			// The loop iterates Keys and indexes back into the dictionary, so a null Record stored
			// under a key throws NullReferenceException when ValueJson is read.
			foreach (String name in boundRecords.Keys)
			{
				jsonObject[name] = VALMEBEX.Serializer.SerializeRaw(boundRecords[name].ValueJson);
			}
		}

		/// <summary>
		/// Reverses SerializeBoundRecords: every member of the JSON object becomes a Record keyed
		/// by the member name, holding the member's JSON text as its value. No private flag is
		/// restored.
		/// </summary>
		public static Dictionary<String, Record> DeserializeBoundRecords(String boundRecordsJson)
		{
			return VALMEBEX.Serializer.DeserializeObject(boundRecordsJson, Serializer.CreateBoundRecords,
			                                    Serializer.DeserializeBoundRecordsCallback);
		}

		internal static void DeserializeBoundRecordsCallback(Dictionary<String, Record> boundRecords, String name, String valueJson)
		{
			// The indexer assigns rather than adds, so a repeated member name keeps the last value
			// instead of throwing.
			boundRecords[name] = new Record(name, VALMEBEX.Serializer.DeserializeRaw(valueJson));
		}

		internal static Dictionary<String, Record> CreateBoundRecords()
		{
			return new Dictionary<String, Record>();
		}

		#endregion

		#region SubscribedClient

		/// <summary>
		/// clientId is always written. boundRecords is added only when the client holds a
		/// dictionary, so an empty dictionary is still written as a member.
		/// </summary>
		public static String SerializeSubscribedClient(SubscribedClient subscribedClient)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(subscribedClient, Serializer.SerializeSubscribedClientCallback);
		}

		internal static void SerializeSubscribedClientCallback(SubscribedClient subscribedClient,
		                                                       Dictionary<String, String> jsonObject)
		{
			// clientId
			jsonObject["clientId"] = VALMEBEX.Serializer.SerializeGuid(subscribedClient.ClientId);
			// boundRecords
			if (subscribedClient.BoundRecords != null)
			{
				// SerializeBoundRecords returns a complete JSON object string, and that string
				// becomes this member's value, so nesting is done by composing strings.
				jsonObject["boundRecords"] = Serializer.SerializeBoundRecords(subscribedClient.BoundRecords);
			}
		}

		public static SubscribedClient DeserializeSubscribedClient(String subscribedClientJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(subscribedClientJson, Serializer.CreateSubscribedClient,
			                                        Serializer.DeserializeSubscribedClientCallback);
		}

		internal static void DeserializeSubscribedClientCallback(SubscribedClient subscribedClient, String name,
		                                                         String valueJson)
		{
			// Names other than these two fall through the switch and are ignored.
			switch (name)
			{
				// clientId
				case "clientId":
					// Unlike the publishing and notifying clients, .Value is taken here. A
					// clientId that deserializes to no value therefore throws
					// InvalidOperationException instead of being stored as empty.
					subscribedClient.ClientId = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
					break;
					// boundRecords
				case "boundRecords":
					subscribedClient.BoundRecords = Serializer.DeserializeBoundRecords(valueJson);
					break;
			}
		}

		internal static SubscribedClient CreateSubscribedClient()
		{
			return new SubscribedClient();
		}

		/// <summary>
		/// Each element goes through the same callback as SerializeSubscribedClient, so every
		/// element carries a clientId.
		/// </summary>
		public static String SerializeSubscribedClientArray(SubscribedClient[] subscribedClients)
		{
			return VALMEBEX.Serializer.SerializeObjectArrayFast(subscribedClients, Serializer.SerializeSubscribedClientCallback);
		}

		public static SubscribedClient[] DeserializeSubscribedClientArray(String subscribedClientsJson)
		{
			// This uses the same create and member callbacks as DeserializeSubscribedClient, so
			// each element gets a fresh SubscribedClient.
			List<SubscribedClient> items = VALMEBEX.Serializer.DeserializeObjectArrayFast(subscribedClientsJson,
			                                                                     Serializer.CreateSubscribedClient,
			                                                                     Serializer.DeserializeSubscribedClientCallback);
			// A null list from the core deserializer becomes a null array, not an empty one. Every
			// array deserializer in this class follows the same rule.
			if (items == null)
			{
				return null;
			}
			return items.ToArray();
		}

		#endregion

		#region PublishingClient

		public static String SerializePublishingClient(PublishingClient publishingClient)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(publishingClient, Serializer.SerializePublishingClientCallback);
		}

		/// <summary>
		/// Both members are optional. clientId is written only when it has a value and boundRecords
		/// only when the dictionary exists, so a client with neither becomes an object with no
		/// members.
		/// </summary>
		internal static void SerializePublishingClientCallback(PublishingClient publishingClient, Dictionary<String, String> jsonObject)
		{
			if (publishingClient.ClientId.HasValue)
			{
				jsonObject["clientId"] = VALMEBEX.Serializer.SerializeGuid(publishingClient.ClientId); // clientId
			}
			if (publishingClient.BoundRecords != null)
			{
				jsonObject["boundRecords"] = Serializer.SerializeBoundRecords(publishingClient.BoundRecords); // boundRecords
			}
		}

		public static PublishingClient DeserializePublishingClient(String publishingClientJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(publishingClientJson, Serializer.CreatePublishingClient,
			                                        Serializer.DeserializePublishingClientCallback);
		}

		internal static void DeserializePublishingClientCallback(PublishingClient publishingClient, String name, String valueJson)
		{
			switch (name)
			{
				case "clientId":
					// The nullable result is stored as is, so a clientId without a value leaves
					// ClientId empty instead of throwing.
					publishingClient.ClientId = VALMEBEX.Serializer.DeserializeGuid(valueJson);
					break;
				case "boundRecords":
					publishingClient.BoundRecords = Serializer.DeserializeBoundRecords(valueJson);
					break;
			}
		}

		internal static PublishingClient CreatePublishingClient()
		{
			return new PublishingClient();
		}

		#endregion

		#region NotifyingClient

		public static String SerializeNotifyingClient(NotifyingClient notifyingClient)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(notifyingClient, Serializer.SerializeNotifyingClientCallback);
		}

		/// <summary>
		/// The optional-member rules are the same as for SerializePublishingClientCallback: each
		/// member is written only when present.
		/// </summary>
		internal static void SerializeNotifyingClientCallback(NotifyingClient notifyingClient,
		                                                      Dictionary<String, String> jsonObject)
		{
			if (notifyingClient.ClientId.HasValue)
			{
				jsonObject["clientId"] = VALMEBEX.Serializer.SerializeGuid(notifyingClient.ClientId); // clientId
			}
			if (notifyingClient.BoundRecords != null)
			{
				jsonObject["boundRecords"] = Serializer.SerializeBoundRecords(notifyingClient.BoundRecords); // boundRecords
			}
		}

		public static NotifyingClient DeserializeNotifyingClient(String notifyingClientJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(notifyingClientJson, Serializer.CreateNotifyingClient,
			                                        Serializer.DeserializeNotifyingClientCallback);
		}

		internal static void DeserializeNotifyingClientCallback(NotifyingClient notifyingClient, String name, String valueJson)
		{
			// clientId keeps DeserializeGuid's nullable result; names other than clientId and
			// boundRecords are ignored.
			switch (name)
			{
				case "clientId":
					notifyingClient.ClientId = VALMEBEX.Serializer.DeserializeGuid(valueJson);
					break;
				case "boundRecords":
					notifyingClient.BoundRecords = Serializer.DeserializeBoundRecords(valueJson);
					break;
			}
		}

		internal static NotifyingClient CreateNotifyingClient()
		{
			return new NotifyingClient();
		}

		#endregion

		#region Extensions

		public static String SerializeExtensions(Extensions extensions)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(extensions, Serializer.SerializeExtensionsCallback);
		}

		/// <summary>
		/// Extensions.Names supplies the member names and GetValueJson the stored JSON text for
		/// each, which is inserted raw, so each extension value appears in the output as JSON
		/// rather than as a quoted string.
		/// </summary>
		internal static void SerializeExtensionsCallback(Extensions extensions, Dictionary<String, String> jsonObject)
		{
			foreach (String name in extensions.Names)
			{
				jsonObject[name] = VALMEBEX.Serializer.SerializeRaw(extensions.GetValueJson(name));
			}
		}

		public static Extensions DeserializeExtensions(String extensionsJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(extensionsJson, Serializer.CreateExtensions,
			                                        Serializer.DeserializeExtensionsCallback);
		}

		internal static void DeserializeExtensionsCallback(Extensions extensions, String name, String valueJson)
		{
			// Called with each member of the ext object; the raw value text is stored under the
			// member name, with false passed as SetValueJson's third argument.
			extensions.SetValueJson(name, VALMEBEX.Serializer.DeserializeRaw(valueJson), false);
		}

		internal static Extensions CreateExtensions()
		{
			return new Extensions();
		}

		#endregion

		#region Subscription

		/// <summary>
		/// This passes the cached serializeSubscriptionCallback delegate.
		/// </summary>
		public static String SerializeSubscription(Subscription subscription)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(subscription, Serializer.serializeSubscriptionCallback);
		}

		public static Subscription DeserializeSubscription(String subscriptionJson)
		{
			// Each call gets a new Subscription from createSubscriptionCallback, and then one
			// deserialize callback per member.
			return VALMEBEX.Serializer.DeserializeObjectFast(subscriptionJson, Serializer.createSubscriptionCallback,
			                                        Serializer.deserializeSubscriptionCallback);
		}

		public static String SerializeSubscriptionArray(Subscription[] subscriptions)
		{
			return VALMEBEX.Serializer.SerializeObjectArrayFast(subscriptions, Serializer.serializeSubscriptionArrayItemCallback);
		}

		public static Subscription[] DeserializeSubscriptionArray(String subscriptionsJson)
		{
			List<Subscription> subscriptions = VALMEBEX.Serializer.DeserializeObjectArrayFast(subscriptionsJson,
			                                                                         Serializer.createSubscriptionArrayItemCallback,
			                                                                         Serializer.deserializeSubscriptionArrayItemCallback);
			if (subscriptions == null)
			{
				return null;
			}
			return subscriptions.ToArray();
		}

		/// <summary>
		/// channel is written even when it is null, while tag is written only when it is set.
		/// </summary>
		private static void SerializeSubscriptionCallback(Subscription subscription, Dictionary<String, String> jsonObject)
		{
			jsonObject["channel"] = VALMEBEX.Serializer.SerializeString(subscription.Channel);
			if (subscription.Tag != null)
			{
				jsonObject["tag"] = VALMEBEX.Serializer.SerializeString(subscription.Tag);
			}
		}

		/// <summary>
		/// Only channel and tag are read; any other member name is ignored.
		/// </summary>
		private static void DeserializeSubscriptionCallback(Subscription subscription, String name, String valueJson)
		{
			switch (name)
			{
				case "channel":
					subscription.Channel = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "tag":
					subscription.Tag = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
			}
		}

		private static Subscription CreateSubscription()
		{
			// A new subscription starts with channel "/". A channel member in the JSON replaces
			// it; without one, "/" remains.
			return new Subscription("/");
		}

		#endregion

		#region Message

		public static String SerializeMessage(Message message)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(message, Serializer.serializeMessageCallback);
		}

		/// <summary>
		/// Each member is written only when it carries information. Two members also depend on the
		/// message type: binding comes from Records and is written only for Bind and Unbind, and
		/// subscription comes from Channels and is written only for Subscribe and Unsubscribe.
		/// </summary>
		internal static void SerializeMessageCallback(Message message, Dictionary<String, String> jsonObject)
		{
			if (message.ClientId.HasValue)
			{
				jsonObject["clientId"] = VALMEBEX.Serializer.SerializeGuid(message.ClientId); // clientId
			}
			if (message.Timestamp.HasValue)
			{
				jsonObject["timestamp"] = Serializer.SerializeTimestamp(message.Timestamp); // timestamp
			}
			if (message.Advice != null)
			{
				jsonObject["advice"] = Serializer.SerializeAdvice(message.Advice); // advice
			}
			if (message.Records != null)
			{
				// Records set on a message of any other type are left out of the output without
				// error.
				if (message.Type == MessageType.Bind || message.Type == MessageType.Unbind)
				{
					jsonObject["binding"] = Serializer.SerializeRecordArray(message.Records); // binding
				}
			}
			if (message.BayeuxChannel != null)
			{
				jsonObject["channel"] = VALMEBEX.Serializer.SerializeString(message.BayeuxChannel); // channel
			}
			if (message.ConnectionType != null)
			{
				// ConnectionType is nullable here. Its value goes through SerializeConnectionType,
				// which turns unmapped values such as Unknown into a null string.
				jsonObject["connectionType"] = Serializer.SerializeConnectionType(message.ConnectionType.Value); // connectionType
			}
			if (message.DataJson != null)
			{
				jsonObject["data"] = VALMEBEX.Serializer.SerializeRaw(message.DataJson); // data
			}
			if (message.Error != null)
			{
				jsonObject["error"] = VALMEBEX.Serializer.SerializeString(message.Error); // error
			}
			// Extensions is read without a null check, so it must not be null when a message is
			// serialized. An empty collection simply omits ext.
			if (message.Extensions.Count > 0)
			{
				jsonObject["ext"] = Serializer.SerializeExtensions(message.Extensions); // ext
			}
			if (message.Id != null)
			{
				jsonObject["id"] = VALMEBEX.Serializer.SerializeString(message.Id); // id
			}
			if (message.MinimumVersion != null)
			{
				jsonObject["minimumVersion"] = VALMEBEX.Serializer.SerializeString(message.MinimumVersion); // minimumVersion
			}
			if (message.Channels != null)
			{
				// Channels set on a message of a type other than Subscribe or Unsubscribe are
				// omitted, the same way binding is.
				if (message.Type == MessageType.Subscribe || message.Type == MessageType.Unsubscribe)
				{
					jsonObject["subscription"] = VALMEBEX.Serializer.SerializeStringArray(message.Channels); // subscription
				}
			}
			// successful is written only when true. A false flag is shown only by the member's
			// absence, and on reading, Successful then keeps whatever the new Message starts with.
			if (message.Successful)
			{
				jsonObject["successful"] = VALMEBEX.Serializer.SerializeBoolean(message.Successful); // successful
			}
			if (message.SupportedConnectionTypes != null)
			{
				jsonObject["supportedConnectionTypes"] = Serializer.SerializeConnectionTypeArray(
					message.SupportedConnectionTypes); // supportedConnectionTypes
			}
			if (message.Version != null)
			{
				jsonObject["version"] = VALMEBEX.Serializer.SerializeString(message.Version); // version
			}
		}

		public static Message DeserializeMessage(String messageJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(messageJson, Serializer.createMessageCallback,
			                                        Serializer.deserializeMessageCallback);
		}

		/// <summary>
		/// The core deserializer calls this with each member name and its JSON text, after
		/// createMessageCallback has built the Message. Names not listed in the switch are ignored.
		/// </summary>
		internal static void DeserializeMessageCallback(Message message, String name, String valueJson)
		{
			const Boolean successfulTrueValue = true;
			// Validate is turned off around each single assignment and back on after it, so every
			// setter below runs with Validate false. If a parse or setter throws, the message is
			// left with Validate false.
			message.Validate = false;
			switch (name)
			{
				case "advice":
					message.Advice = Serializer.DeserializeAdvice(valueJson);
					break;
				case "binding":
					// binding is read as an array of records whatever the message's type, so the
					// type check done when writing is not repeated here.
					message.Records = Serializer.DeserializeRecordArray(valueJson);
					break;
				case "channel":
					message.BayeuxChannel = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "clientId":
					message.ClientId = VALMEBEX.Serializer.DeserializeGuid(valueJson);
					break;
				case "connectionType":
					message.ConnectionType = Serializer.DeserializeConnectionType(valueJson);
					break;
				case "data":
					message.DataJson = VALMEBEX.Serializer.DeserializeRaw(valueJson);
					break;
				case "error":
					message.Error = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "ext":
					// This replaces the whole Extensions object instead of merging into the one
					// the new Message was created with.
					message.Extensions = Serializer.DeserializeExtensions(valueJson);
					break;
				case "id":
					message.Id = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "minimumVersion":
					message.MinimumVersion = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "subscription":
					// A subscription member may be a JSON array of channels or a single channel
					// string. For example, ["/a","/b"] gives two entries and "/a" gives {"/a"}. A
					// single string that reads as null or empty leaves Channels unchanged. Only a
					// leading "[" selects the array path.
					if (valueJson.StartsWith("["))
					{
						message.Channels = VALMEBEX.Serializer.DeserializeStringArray(valueJson);
					}
					else
					{
						String channelString = VALMEBEX.Serializer.DeserializeString(valueJson);
						if (!String.IsNullOrEmpty(channelString))
						{
							message.Channels = new String[] {channelString};
						}
					}
					break;
				case "successful":
					// Successful becomes true only when the parsed boolean compares equal to true;
					// any other result sets it false.
					message.Successful = (VALMEBEX.Serializer.DeserializeBoolean(valueJson) == successfulTrueValue);
					break;
				case "supportedConnectionTypes":
					message.SupportedConnectionTypes = Serializer.DeserializeConnectionTypeArray(valueJson);
					break;
				case "timestamp":
					// DeserializeTimestamp never returns null; a malformed timestamp string sets
					// Timestamp to the current UTC time instead.
					message.Timestamp = Serializer.DeserializeTimestamp(valueJson);
					break;
				case "version":
					message.Version = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
			}
			// Validation is switched back on after every member, so once the last member is read
			// the message is validating again.
			message.Validate = true;
		}

		internal static Message CreateMessage()
		{
			return new Message();
		}

		/// <summary>
		/// Each element is written with the same rules as SerializeMessage, including the
		/// type-dependent binding and subscription members.
		/// </summary>
		public static String SerializeMessageArray(Message[] messages)
		{
			return VALMEBEX.Serializer.SerializeObjectArrayFast(messages, Serializer.serializeMessageArrayItemCallback);
		}

		public static Message[] DeserializeMessageArray(String messagesJson)
		{
			List<Message> messages = VALMEBEX.Serializer.DeserializeObjectArrayFast(messagesJson, Serializer.createMessageArrayItemCallback,
			                                                               Serializer.deserializeMessageArrayItemCallback);
			if (messages == null)
			{
				return null;
			}
			return messages.ToArray();
		}

		#endregion

		#region Record

		public static String SerializeRecord(Record record)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(record, Serializer.serializeRecordCallback);
		}

		/// <summary>
		/// Each member is written only when present. private is written only when true, so a false
		/// flag is shown by its absence.
		/// </summary>
		internal static void SerializeRecordCallback(Record record, Dictionary<String, String> jsonObject)
		{
			if (record.Key != null)
			{
				jsonObject["key"] = VALMEBEX.Serializer.SerializeString(record.Key); // key
			}
			if (record.Private)
			{
				jsonObject["private"] = VALMEBEX.Serializer.SerializeBoolean(record.Private); // private
			}
			if (record.ValueJson != null)
			{
				jsonObject["value"] = VALMEBEX.Serializer.SerializeRaw(record.ValueJson); // value
			}
		}

		public static Record DeserializeRecord(String recordJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(recordJson, Serializer.createRecordCallback, Serializer.deserializeRecordCallback);
		}

		/// <summary>
		/// The Validate wrapping works as in DeserializeMessageCallback: it is off during one
		/// assignment and on again afterwards. Members other than key, private and value are
		/// ignored.
		/// </summary>
		internal static void DeserializeRecordCallback(Record record, String name, String valueJson)
		{
			const Boolean privateTrueValue = true;
			record.Validate = false;
			switch (name)
			{
				case "key":
					record.Key = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "private":
					record.Private = (VALMEBEX.Serializer.DeserializeBoolean(valueJson) == privateTrueValue);
					break;
				case "value":
					record.ValueJson = VALMEBEX.Serializer.DeserializeRaw(valueJson);
					break;
			}
			record.Validate = true;
		}

		internal static Record CreateRecord()
		{
			// New records start with key "key". A key member in the JSON replaces it; without one,
			// "key" remains.
			return new Record("key");
		}

		public static String SerializeRecordArray(Record[] records)
		{
			return VALMEBEX.Serializer.SerializeObjectArrayFast(records, Serializer.serializeRecordArrayItemCallback);
		}

		public static Record[] DeserializeRecordArray(String recordsJson)
		{
			// Each element starts from CreateRecord, so an element without a key member keeps the
			// key "key".
			List<Record> records = VALMEBEX.Serializer.DeserializeObjectArrayFast(recordsJson, Serializer.createRecordArrayItemCallback,
			                                                             Serializer.deserializeRecordArrayItemCallback);
			if (records == null)
			{
				return null;
			}
			return records.ToArray();
		}

		#endregion

		#region Advice

		public static String SerializeAdvice(Advice advice)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(advice, Serializer.serializeAdviceCallback);
		}

		/// <summary>
		/// The shared base members (hosts, interval and reconnect) are written at the top level
		/// first. Then one nested BaseAdvice object is added for each transport that has its own
		/// advice, under websocket, long-polling and callback-polling.
		/// </summary>
		internal static void SerializeAdviceCallback(Advice advice, Dictionary<String, String> jsonObject)
		{
			// An Advice is passed to the BaseAdvice callback, so the top-level members come from
			// the same code as the nested ones; the transport members are then added beside them
			// in the same dictionary.
			serializeBaseAdviceCallback(advice, jsonObject);
			if (advice.WebSocket != null)
			{
				jsonObject["websocket"] = Serializer.SerializeBaseAdvice(advice.WebSocket); // websocket
			}
			if (advice.LongPolling != null)
			{
				jsonObject["long-polling"] = Serializer.SerializeBaseAdvice(advice.LongPolling); // long-polling
			}
			if (advice.CallbackPolling != null)
			{
				jsonObject["callback-polling"] = Serializer.SerializeBaseAdvice(advice.CallbackPolling); // callback-polling
			}
		}

		public static Advice DeserializeAdvice(String adviceJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(adviceJson, Serializer.createAdviceCallback,
			                                        Serializer.deserializeAdviceCallback);
		}

		/// <summary>
		/// Transport names are read as nested BaseAdvice objects. Every other name goes to the base
		/// callback, so a top-level hosts, interval or reconnect is set on the Advice itself, and
		/// anything else is ignored there.
		/// </summary>
		internal static void DeserializeAdviceCallback(Advice advice, String name, String valueJson)
		{
			switch (name)
			{
				case "websocket":
					advice.WebSocket = Serializer.DeserializeBaseAdvice(valueJson);
					break;
				case "long-polling":
					advice.LongPolling = Serializer.DeserializeBaseAdvice(valueJson);
					break;
				case "callback-polling":
					advice.CallbackPolling = Serializer.DeserializeBaseAdvice(valueJson);
					break;
				default:
					Serializer.deserializeBaseAdviceCallback(advice, name, valueJson);
					break;
			}
		}

		internal static Advice CreateAdvice()
		{
			return new Advice();
		}

		public static String SerializeBaseAdvice(BaseAdvice baseAdvice)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(baseAdvice, Serializer.serializeBaseAdviceCallback);
		}

		/// <summary>
		/// Each member is written only when set. hosts uses the core string-array serializer,
		/// interval the core integer serializer, and reconnect the local string mapping.
		/// </summary>
		internal static void SerializeBaseAdviceCallback(BaseAdvice baseAdvice, Dictionary<String, String> jsonObject)
		{
			if (baseAdvice.Hosts != null)
			{
				jsonObject["hosts"] = VALMEBEX.Serializer.SerializeStringArray(baseAdvice.Hosts); // hosts
			}
			if (baseAdvice.Interval.HasValue)
			{
				jsonObject["interval"] = VALMEBEX.Serializer.SerializeInteger(baseAdvice.Interval); // interval
			}
			if (baseAdvice.Reconnect.HasValue)
			{
				jsonObject["reconnect"] = Serializer.SerializeReconnect(baseAdvice.Reconnect.Value); // reconnect
			}
		}

		public static BaseAdvice DeserializeBaseAdvice(String baseAdviceJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(baseAdviceJson, Serializer.createBaseAdviceCallback,
			                                        Serializer.deserializeBaseAdviceCallback);
		}

		internal static void DeserializeBaseAdviceCallback(BaseAdvice advice, String name, String valueJson)
		{
			// Names other than hosts, interval and reconnect are ignored, which is also where
			// unknown names from DeserializeAdviceCallback end up.
			switch (name)
			{
				case "hosts":
					advice.Hosts = VALMEBEX.Serializer.DeserializeStringArray(valueJson);
					break;
				case "interval":
					advice.Interval = VALMEBEX.Serializer.DeserializeInteger(valueJson);
					break;
				case "reconnect":
					// DeserializeReconnect throws on an unrecognised value, so one bad reconnect
					// string fails the whole advice and any message that contains it.
					advice.Reconnect = Serializer.DeserializeReconnect(valueJson);
					break;
			}
		}

		internal static BaseAdvice CreateBaseAdvice()
		{
			return new BaseAdvice();
		}

		/// <summary>
		/// Maps Retry, Handshake and None to "retry", "handshake" and "none". Any other enum value
		/// leaves the string null, and null is handed to SerializeString.
		/// </summary>
		public static String SerializeReconnect(Reconnect reconnect)
		{
			String reconnectString = null;
			switch (reconnect)
			{
				case Reconnect.Retry:
					reconnectString = "retry";
					break;
				case Reconnect.Handshake:
					reconnectString = "handshake";
					break;
				case Reconnect.None:
					reconnectString = "none";
					break;
			}
			return VALMEBEX.Serializer.SerializeString(reconnectString);
		}

		/// <summary>
		/// The reverse mapping is strict: any string other than the three names, including null,
		/// throws instead of picking a default.
		/// </summary>
		public static Reconnect DeserializeReconnect(String reconnectJson)
		{
			switch (VALMEBEX.Serializer.DeserializeString(reconnectJson))
			{
				case "retry":
					return Reconnect.Retry;
				case "handshake":
					return Reconnect.Handshake;
				case "none":
					return Reconnect.None;
				default:
					throw (new Exception("Unknown reconnect advice."));
			}
		}

		#endregion

		#region ConnectionType

		/// <summary>
		/// Maps the five known transports to their wire names. Any other value, including
		/// ConnectionType.Unknown, leaves the string null.
		/// </summary>
		public static String SerializeConnectionType(ConnectionType connectionType)
		{
			String connectionTypeString = null;
			switch (connectionType)
			{
				case ConnectionType.LongPolling:
					connectionTypeString = "long-polling";
					break;
				case ConnectionType.CallbackPolling:
					connectionTypeString = "callback-polling";
					break;
				case ConnectionType.WebSocket:
					connectionTypeString = "websocket";
					break;
				case ConnectionType.IFrame:
					connectionTypeString = "iframe";
					break;
				case ConnectionType.Flash:
					connectionTypeString = "flash";
					break;
			}
			return VALMEBEX.Serializer.SerializeString(connectionTypeString);
		}

		/// <summary>
		/// Unlike DeserializeReconnect, an unrecognised or missing name does not throw; it yields
		/// ConnectionType.Unknown.
		/// </summary>
		public static ConnectionType DeserializeConnectionType(String connectionTypeJson)
		{
			switch (VALMEBEX.Serializer.DeserializeString(connectionTypeJson))
			{
				case "long-polling":
					return (ConnectionType.LongPolling);
				case "callback-polling":
					return (ConnectionType.CallbackPolling);
				case "websocket":
					return (ConnectionType.WebSocket);
				case "iframe":
					return (ConnectionType.IFrame);
				case "flash":
					return (ConnectionType.Flash);
				default:
					return (ConnectionType.Unknown);
			}
		}

		/// <summary>
		/// The JSON array is built by hand. Each element is already serialized by
		/// SerializeConnectionType, so two elements give "[" + first + "," + second + "]". A null
		/// array throws NullReferenceException on Length.
		/// </summary>
		public static String SerializeConnectionTypeArray(ConnectionType[] connectionTypes)
		{
			String[] connectionTypesJson = new String[connectionTypes.Length];
			for (Int32 index = 0; index < connectionTypes.Length; index++)
			{
				connectionTypesJson[index] = Serializer.SerializeConnectionType(connectionTypes[index]);
			}
			return ("[" + String.Join(",", connectionTypesJson) + "]");
		}

		public static ConnectionType[] DeserializeConnectionTypeArray(String connectionTypesJson)
		{
			// Anything not wrapped in brackets yields null rather than an error. That covers null,
			// an empty string, the literal null, text shorter than two characters, and text that
			// does not start with [ or end with ]. Surrounding whitespace therefore also counts as
			// unbracketed.
			if (String.IsNullOrEmpty(connectionTypesJson) || connectionTypesJson == "null" || connectionTypesJson.Length < 2
			    || connectionTypesJson[0] != '[' || connectionTypesJson[connectionTypesJson.Length - 1] != ']')
			{
				return null;
			}

			// After the brackets are removed, the content is split on every comma without regard
			// to quotes. For example, ["websocket","long-polling"] becomes the quoted parts
			// "websocket" and "long-polling", which map to WebSocket and LongPolling. "[]" leaves
			// an empty string, and Split returns one empty element, so one element is decoded
			// rather than none.
			connectionTypesJson = connectionTypesJson.Substring(1, connectionTypesJson.Length - 2);
			String[] connectionTypesJsonArray = connectionTypesJson.Split(',');
			ConnectionType[] connectionTypes = new ConnectionType[connectionTypesJsonArray.Length];
			for (Int32 index = 0; index < connectionTypesJsonArray.Length; index++)
			{
				connectionTypes[index] = Serializer.DeserializeConnectionType(connectionTypesJsonArray[index]);
			}
			return connectionTypes;
		}

		#endregion

		#region Publication

		public static String SerializePublication(Publication publication)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(publication, Serializer.serializePublicationCallback);
		}

		/// <summary>
		/// Each member is written only when present, and successful only when true. Extensions is
		/// read through Count without a null check, so it must not be null.
		/// </summary>
		internal static void SerializePublicationCallback(Publication publication, Dictionary<String, String> jsonObject)
		{
			if (publication.Channel != null)
			{
				jsonObject["channel"] = VALMEBEX.Serializer.SerializeString(publication.Channel); // channel
			}
			if (publication.Error != null)
			{
				jsonObject["error"] = VALMEBEX.Serializer.SerializeString(publication.Error); // error
			}
			if (publication.Successful)
			{
				jsonObject["successful"] = VALMEBEX.Serializer.SerializeBoolean(publication.Successful); // successful
			}
			if (publication.Timestamp.HasValue)
			{
				jsonObject["timestamp"] = Serializer.SerializeTimestamp(publication.Timestamp); // timestamp
			}
			if (publication.Extensions.Count > 0)
			{
				jsonObject["ext"] = Serializer.SerializeExtensions(publication.Extensions); // extensions
			}
			if (publication.DataJson != null)
			{
				jsonObject["data"] = VALMEBEX.Serializer.SerializeRaw(publication.DataJson); // data
			}
		}

		public static Publication DeserializePublication(String publicationJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(publicationJson, Serializer.createPublicationCallback,
			                                        Serializer.deserializePublicationCallback);
		}

		/// <summary>
		/// The Validate wrapping works as for messages. Only channel, data, ext, successful, error
		/// and timestamp are read; other names are ignored.
		/// </summary>
		internal static void DeserializePublicationCallback(Publication publication, String name, String valueJson)
		{
			const Boolean successfulTrueValue = true;
			publication.Validate = false;
			switch (name)
			{
				case "channel":
					publication.Channel = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "data":
					publication.DataJson = VALMEBEX.Serializer.DeserializeRaw(valueJson);
					break;
				case "ext":
					publication.Extensions = Serializer.DeserializeExtensions(valueJson);
					break;
				case "successful":
					publication.Successful = (VALMEBEX.Serializer.DeserializeBoolean(valueJson) == successfulTrueValue);
					break;
				case "error":
					publication.Error = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "timestamp":
					publication.Timestamp = Serializer.DeserializeTimestamp(valueJson);
					break;
			}
			publication.Validate = true;
		}

		internal static Publication CreatePublication()
		{
			return new Publication();
		}

		/// <summary>
		/// Elements are written with the same per-member rules as SerializePublication.
		/// </summary>
		public static String SerializePublicationArray(Publication[] publications)
		{
			return VALMEBEX.Serializer.SerializeObjectArrayFast(publications, Serializer.serializePublicationArrayItemCallback);
		}

		public static Publication[] DeserializePublicationArray(String publicationsJson)
		{
			List<Publication> publications = VALMEBEX.Serializer.DeserializeObjectArrayFast(publicationsJson,
			                                                                       Serializer.createPublicationArrayItemCallback,
			                                                                       Serializer.deserializePublicationArrayItemCallback);
			if (publications == null)
			{
				return null;
			}
			return publications.ToArray();
		}

		#endregion

		#region Notification

		public static String SerializeNotification(Notification notification)
		{
			return VALMEBEX.Serializer.SerializeObjectFast(notification, Serializer.serializeNotificationCallback);
		}

		/// <summary>
		/// The member rules match SerializePublicationCallback, except that a notification has no
		/// channel member.
		/// </summary>
		internal static void SerializeNotificationCallback(Notification notification, Dictionary<String, String> jsonObject)
		{
			if (notification.Error != null)
			{
				jsonObject["error"] = VALMEBEX.Serializer.SerializeString(notification.Error); // error
			}
			if (notification.Successful)
			{
				jsonObject["successful"] = VALMEBEX.Serializer.SerializeBoolean(notification.Successful); // successful
			}
			if (notification.Timestamp.HasValue)
			{
				jsonObject["timestamp"] = Serializer.SerializeTimestamp(notification.Timestamp); // timestamp
			}
			if (notification.Extensions.Count > 0)
			{
				jsonObject["ext"] = Serializer.SerializeExtensions(notification.Extensions); // extensions
			}
			if (notification.DataJson != null)
			{
				jsonObject["data"] = VALMEBEX.Serializer.SerializeRaw(notification.DataJson); // data
			}
		}

		public static Notification DeserializeNotification(String notificationJson)
		{
			return VALMEBEX.Serializer.DeserializeObjectFast(notificationJson, Serializer.createNotificationCallback,
			                                        Serializer.deserializeNotificationCallback);
		}

		/// <summary>
		/// The Validate wrapping works as for publications. Only data, ext, successful, error and
		/// timestamp are read; other names are ignored.
		/// </summary>
		internal static void DeserializeNotificationCallback(Notification notification, String name, String valueJson)
		{
			const Boolean successfulTrueValue = true;
			notification.Validate = false;
			switch (name)
			{
				case "data":
					notification.DataJson = VALMEBEX.Serializer.DeserializeRaw(valueJson);
					break;
				case "ext":
					notification.Extensions = Serializer.DeserializeExtensions(valueJson);
					break;
				case "successful":
					notification.Successful = (VALMEBEX.Serializer.DeserializeBoolean(valueJson) == successfulTrueValue);
					break;
				case "error":
					notification.Error = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "timestamp":
					notification.Timestamp = Serializer.DeserializeTimestamp(valueJson);
					break;
			}
			notification.Validate = true;
		}

		internal static Notification CreateNotification()
		{
			return new Notification();
		}

		public static String SerializeNotificationArray(Notification[] notifications)
		{
			return VALMEBEX.Serializer.SerializeObjectArrayFast(notifications, Serializer.serializeNotificationArrayItemCallback);
		}

		/// <summary>
		/// Each element starts from CreateNotification and is filled by
		/// DeserializeNotificationCallback.
		/// </summary>
		public static Notification[] DeserializeNotificationArray(String notificationsJson)
		{
			List<Notification> notifications = VALMEBEX.Serializer.DeserializeObjectArrayFast(notificationsJson,
			                                                                         Serializer.createNotificationArrayItemCallback,
			                                                                         Serializer.deserializeNotificationArrayItemCallback);
			if (notifications == null)
			{
				return null;
			}
			return notifications.ToArray();
		}

		#endregion

		#region Timestamp

		/// <summary>
		/// Writes the DateTime's own components without converting its Kind or zone and without a
		/// zone designator. Each part is zero-padded to a fixed width and a fixed ".00" fraction is
		/// appended, so milliseconds are dropped. For example, month 3 becomes "03" and year 987
		/// becomes "0987". A null timestamp passes null to SerializeString.
		/// </summary>
		internal static String SerializeTimestamp(DateTime? timestamp)
		{
			String timestampString = null;
			if (timestamp.HasValue)
			{
				// yyyy-MM-ddTHH:mm:ss.00
				String year = timestamp.Value.Year.ToString();
				String month = timestamp.Value.Month.ToString();
				String day = timestamp.Value.Day.ToString();
				String hour = timestamp.Value.Hour.ToString();
				String minute = timestamp.Value.Minute.ToString();
				String second = timestamp.Value.Second.ToString();
				// The loops only prepend zeros until the minimum width is reached; longer values
				// are never cut.
				while (year.Length < 4)
				{
					year = ("0" + year);
				}
				while (month.Length < 2)
				{
					month = ("0" + month);
				}
				while (day.Length < 2)
				{
					day = ("0" + day);
				}
				while (hour.Length < 2)
				{
					hour = ("0" + hour);
				}
				while (minute.Length < 2)
				{
					minute = ("0" + minute);
				}
				while (second.Length < 2)
				{
					second = ("0" + second);
				}
				timestampString = String.Format("{0}-{1}-{2}T{3}:{4}:{5}.00", year, month, day, hour, minute, second);
			}
			return VALMEBEX.Serializer.SerializeString(timestampString);
		}

		/// <summary>
		/// Returns DateTime.UtcNow whenever the string is missing or does not fit the expected
		/// shape, so a malformed timestamp is replaced by the current time rather than reported.
		/// </summary>
		internal static DateTime DeserializeTimestamp(String timestampJson)
		{
			String timestampString = VALMEBEX.Serializer.DeserializeString(timestampJson);
			DateTime timestamp = DateTime.UtcNow;
			if (!String.IsNullOrEmpty(timestampString))
			{
				// The shape checks need exactly one T, three date parts split by '-', three time
				// parts split by ':', and exactly two parts when the seconds are split by '.'. So
				// "07:08:09.00" passes, but "07:08:09" with no fraction, or a time with a "+01:00"
				// offset (four ':' parts), falls back to the current time.
				String[] sideSplitValues = timestampString.Split('T');
				if (sideSplitValues.Length == 2)
				{
					String dateString = sideSplitValues[0];
					String timeString = sideSplitValues[1];
					sideSplitValues = dateString.Split('-');
					if (sideSplitValues.Length == 3)
					{
						String yearString = sideSplitValues[0];
						String monthString = sideSplitValues[1];
						String dayString = sideSplitValues[2];
						sideSplitValues = timeString.Split(':');
						if (sideSplitValues.Length == 3)
						{
							String hourString = sideSplitValues[0];
							String minuteString = sideSplitValues[1];
							String secondString = sideSplitValues[2];
							sideSplitValues = secondString.Split('.');
							if (sideSplitValues.Length == 2)
							{
								Int32 year = 0;
								Int32 month = 0;
								Int32 day = 0;
								Int32 hour = 0;
								Int32 minute = 0;
								Int32 second = 0;
								// Every part must parse through
								// ParseAssistant.TryParseIntegerValue. The text after '.' is never
								// parsed, so the fraction and any suffix after it are discarded.
								if (ParseAssistant.TryParseIntegerValue(yearString, out year) &&
								    ParseAssistant.TryParseIntegerValue(monthString, out month) &&
								    ParseAssistant.TryParseIntegerValue(dayString, out day) &&
								    ParseAssistant.TryParseIntegerValue(hourString, out hour) &&
								    ParseAssistant.TryParseIntegerValue(minuteString, out minute) &&
								    ParseAssistant.TryParseIntegerValue(sideSplitValues[0], out second))
								{
									// The DateTime constructor throws ArgumentOutOfRangeException
									// for components out of range, such as month 13, so those
									// reach the caller instead of the fallback. The parsed result
									// has DateTimeKind.Unspecified, while the fallback is UTC.
									timestamp = new DateTime(year, month, day, hour, minute, second);
								}
							}
						}
					}
				}
			}
			return timestamp;
		}

		#endregion
	}
}
