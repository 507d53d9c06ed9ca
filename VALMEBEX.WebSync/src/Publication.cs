namespace VALMEBEX.WebSync {
	using System;

	/// <summary>
	/// Represents a publication message.
	/// </summary>
	public class Publication : BaseMessage {

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Publication"/> class.
		/// </summary>
		public Publication() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Publication"/> class.
		/// </summary>
		/// <param name="channel">The channel.</param>
		public Publication(string channel) {
			// Goes through the Channel setter, so an invalid channel throws here when Validate is
			// on.
			Channel = channel;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Publication"/> class.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <param name="dataJson">The data.</param>
		public Publication(string channel, string dataJson) : this(channel, dataJson, null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Publication"/> class.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <param name="dataBytes">The data.</param>
		public Publication(string channel, byte[] dataBytes) : this(channel, dataBytes, null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Publication"/> class.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <param name="dataJson">The data.</param>
		/// <param name="tag">The tag.</param>
		public Publication(string channel, string dataJson, string tag) {
			// Channel is assigned first, so an invalid channel throws before any data or tag is
			// set.
			Channel = channel;
			DataJson = dataJson;
			Tag = tag;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Publication"/> class.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <param name="dataBytes">The data.</param>
		/// <param name="tag">The tag.</param>
		public Publication(string channel, byte[] dataBytes, string tag) {
			Channel = channel;
			DataBytes = dataBytes;
			Tag = tag;
		}

		#endregion

		#region Public

		#region Channel

		private string _Channel;
		/// <summary>
		/// Gets or sets the channel.
		/// </summary>
		/// <value>The channel.</value>
		public string Channel {
			get { return _Channel; }
			set {
				// Null clears the channel without validation and still marks the message dirty.
				if (value == null) {
					_Channel = value;
					IsDirty = true;
					return;
				}
				string error = null;
				// When Validate is off, any non-null string is accepted, including names without a
				// leading slash.
				if (Validate && !ValidateChannel(value, out error)) throw new Exception(string.Format("Invalid channel. {0}", error));
				_Channel = value;
				IsDirty = true;
			}
		}

		#endregion

		#region Tag

		/// <summary>
		/// Gets or sets the tag.
		/// </summary>
		/// <value>The tag.</value>
		public string Tag {
			// The tag is kept as a JSON-encoded string under the "fm.tag" extension. The getter
			// decodes it and the setter encodes it with validation off.
			get { return VALMEBEX.Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName)); }
			set {
				SetExtensionValueJson(TagExtensionName, VALMEBEX.Serializer.SerializeString(value), false);
				IsDirty = true;
			}
		}

		#endregion

		#region ToJson/FromJson

		/// <summary>
		/// Serializes a publication to JSON.
		/// </summary>
		/// <returns>The JSON.</returns>
		public string ToJson() {
			return ToJson(this);
		}

		/// <summary>
		/// Serializes a publication to JSON.
		/// </summary>
		/// <param name="publication">The publication.</param>
		/// <returns>The JSON.</returns>
		public static string ToJson(Publication publication) {
			return Serializer.SerializePublication(publication);
		}

		/// <summary>
		/// Deserializes JSON and converts it to a publication.
		/// </summary>
		/// <param name="publicationJson">The publication JSON.</param>
		/// <returns>The publication.</returns>
		public static Publication FromJson(string publicationJson) {
			return Serializer.DeserializePublication(publicationJson);
		}

		#endregion

		#region ToJsonMultiple/FromJsonMultiple

		/// <summary>
		/// Serializes multiple publications to JSON.
		/// </summary>
		/// <param name="publications">The publications.</param>
		public static string ToJsonMultiple(Publication[] publications) {
			return Serializer.SerializePublicationArray(publications);
		}

		/// <summary>
		/// Deserializes multiple publications from JSON.
		/// </summary>
		/// <param name="publicationsJson">The publications JSON.</param>
		public static Publication[] FromJsonMultiple(string publicationsJson) {
			return Serializer.DeserializePublicationArray(publicationsJson);
		}

		#endregion

		#region ToMessage/FromMessage

		/// <summary>
		/// Converts a publication to a message.
		/// </summary>
		/// <param name="publication">The publication.</param>
		public static Message ToMessage(Publication publication) {
			if (publication == null) return null;
			// Null gives null. Each field is copied as is, with Channel going to BayeuxChannel.
			return new Message() {
				BayeuxChannel = publication.Channel,
				Successful = publication.Successful,
				Error = publication.Error,
				Timestamp = publication.Timestamp,
				DataJson = publication.DataJson,
				Extensions = publication.Extensions
			};
		}

		/// <summary>
		/// Converts a message to a publication.
		/// </summary>
		/// <param name="message">The message.</param>
		public static Publication FromMessage(Message message) {
			if (message == null) return null;
			// Assignments run in the listed order. Channel goes through the validating setter, so
			// a message whose BayeuxChannel fails ValidateChannel throws here when Validate is on.
			// A null Extensions ends up as an empty set.
			return new Publication() {
				Channel = message.BayeuxChannel,
				Successful = message.Successful,
				Error = message.Error,
				Timestamp = message.Timestamp,
				DataJson = message.DataJson,
				Extensions = message.Extensions
			};
		}

		/// <summary>
		/// Converts multiple publications to messages.
		/// </summary>
		/// <param name="publications">The publications.</param>
		public static Message[] ToMessages(Publication[] publications) {
			// Length and order are kept. A null element maps to a null element, and a null array
			// gives null.
			if (publications == null) return null;
			Message[] messages = new Message[publications.Length];
			for (int i = 0; i < publications.Length; i++) {
				messages[i] = ToMessage(publications[i]);
			}
			return messages;
		}

		/// <summary>
		/// Converts multiple messages to publications.
		/// </summary>
		/// <param name="messages">The messages.</param>
		public static Publication[] FromMessages(Message[] messages) {
			// Each element goes through FromMessage, so one message with an invalid channel throws
			// and no array is returned.
			if (messages == null) return null;
			Publication[] publications = new Publication[messages.Length];
			for (int i = 0; i < messages.Length; i++) {
				publications[i] = FromMessage(messages[i]);
			}
			return publications;
		}

		#endregion

		#endregion

	}
}
