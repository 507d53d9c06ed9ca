using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Defines the structure for all messages in the WebSync protocol.
  /// </summary>
  [Serializable]
  public class Message : BaseMessage
  {
    /// <summary>
    /// Used during serialization and deserialization.
    /// </summary>
    internal Message()
    {
    }

    /// <summary>
    /// Creates an instance of this class with the specified channel.
    /// </summary>
    /// <param name="bayeuxChannel">The bayeux channel.</param>
    public Message(String bayeuxChannel)
    {
      // Validation is turned off so that setting BayeuxChannel, which can also set Channel,
      // accepts a meta or service channel name here; it is turned back on for later assignments.
      Validate = false;
      BayeuxChannel = bayeuxChannel;
      Validate = true;
    }

    #region Traditional WebSync

    /// <summary>
    /// Gets or sets the ID.
    /// </summary>
    public String Id
    {
      get
      {
        return _Id;
      }
      set
      {
        _Id = value;
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the client ID for this request.
    /// </summary>
    public Guid? ClientId
    {
      get
      {
        return _ClientId;
      }
      set
      {
        _ClientId = value;
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the channels.
    /// </summary>
    public String Channel
    {
      get
      {
        return Extensible.SharedGetChannel(_Channels);
      }
      set
      {
        // A single channel and a list of channels share the same backing array, so setting one
        // replaces the other.
        _Channels = Extensible.SharedSetChannel(value, Validate);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the channels.
    /// </summary>
    public String[] Channels
    {
      get
      {
        return Extensible.SharedGetChannels(_Channels);
      }
      set
      {
        _Channels = Extensible.SharedSetChannels(value, Validate);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the tag.
    /// </summary>
    public String Tag
    {
      get
      {
        // A missing tag comes back as an empty string, never null, so callers cannot tell "unset"
        // from "empty".
        return VALMEBEX.Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName)) ?? String.Empty;
      }

      set
      {
        // Null is stored as the empty string, so assigning null writes an entry instead of
        // removing it.
        SetExtensionValueJson(TagExtensionName, VALMEBEX.Serializer.SerializeString(value ?? String.Empty), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the record (key and value).
    /// </summary>
    public Record Record
    {
      get
      {
        return Extensible.SharedGetRecord(_Records);
      }
      set
      {
        // Record, Records, Key and Keys all write the same backing array, so the last one assigned
        // wins.
        _Records = Extensible.SharedSetRecord(value, Validate);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the records.
    /// </summary>
    public Record[] Records
    {
      get
      {
        return Extensible.SharedGetRecords(_Records);
      }
      set
      {
        _Records = Extensible.SharedSetRecords(value, Validate);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the key.
    /// </summary>
    public String Key
    {
      get
      {
        return Extensible.SharedGetKey(_Records);
      }
      set
      {
        _Records = Extensible.SharedSetKey(value, Validate);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the keys.
    /// </summary>
    public String[] Keys
    {
      get
      {
        return Extensible.SharedGetKeys(_Records);
      }
      set
      {
        _Records = Extensible.SharedSetKeys(value, Validate);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the client ID to notify (will override all channel or key client IDs).
    /// </summary>
    public Guid? NotifyClientId
    {
      get
      {
        return VALMEBEX.Serializer.DeserializeGuid(GetExtensionValueJson(NotifyClientIdExtensionName));
      }

      set
      {
        SetExtensionValueJson(NotifyClientIdExtensionName, VALMEBEX.Serializer.SerializeGuid(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the last (WebSync) client ID.
    /// </summary>
    public Guid? LastClientId
    {
      get
      {
        return VALMEBEX.Serializer.DeserializeGuid(GetExtensionValueJson(LastClientIdExtensionName));
      }

      set
      {
        SetExtensionValueJson(LastClientIdExtensionName, VALMEBEX.Serializer.SerializeGuid(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the last (WebSync) session ID.
    /// </summary>
    public Guid? LastSessionId
    {
      get
      {
        return VALMEBEX.Serializer.DeserializeGuid(GetExtensionValueJson(LastSessionIdExtensionName));
      }

      set
      {
        SetExtensionValueJson(LastSessionIdExtensionName, VALMEBEX.Serializer.SerializeGuid(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets a flag to indicate if binary data should be disabled for this specific request.
    /// </summary>
    public Boolean? DisableBinary
    {
      get
      {
        return VALMEBEX.Serializer.DeserializeBoolean(GetExtensionValueJson(DisableBinaryExtensionName));
      }

      set
      {
        SetExtensionValueJson(DisableBinaryExtensionName, VALMEBEX.Serializer.SerializeBoolean(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the acknowledgement.
    /// </summary>
    public Boolean? Acknowledgement
    {
      get
      {
        return VALMEBEX.Serializer.DeserializeBoolean(GetExtensionValueJson(AcknowledgementExtensionName));
      }

      set
      {
        SetExtensionValueJson(AcknowledgementExtensionName, VALMEBEX.Serializer.SerializeBoolean(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the server actions.
    /// </summary>
    public Message[] ServerActions
    {
      get
      {
        String serverActionsJson = GetExtensionValueJson(ServerActionsExtensionName);
        if (!String.IsNullOrEmpty(serverActionsJson))
        {
          // Empty or missing JSON returns null without trying to parse, and a failed parse that
          // returns null also gives null.
          var messages = FromJsonMultiple(serverActionsJson);
          if (messages != null)
          {
            return messages;
          }
        }
        return null;
      }

      set
      {
        // Nested messages are stored as a JSON array inside the extension, not as objects, so each
        // get parses them again and returns new instances.
        SetExtensionValueJson(ServerActionsExtensionName, ToJsonMultiple(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets the <see cref="VALMEBEX.WebSync.MessageType"/> for this message.
    /// </summary>
    public MessageType Type
    {
      get
      {
        return MetaChannels.GetMessageType(BayeuxChannel);
      }
    }

    /// <summary>
    /// Gets or sets the bayeux channel.
    /// </summary>
    public String BayeuxChannel
    {
      get
      {
        return _BayeuxChannel;
      }

      set
      {
        _BayeuxChannel = value;
        // Only service channels and ordinary channels update Channel. Meta channels leave the
        // earlier Channel value unchanged.
        if (MetaChannels.IsServiceChannel(value))
        {
          Channel = MetaChannels.ConvertChannelFromServiced(value);
        }
        else if (!MetaChannels.IsMetaChannel(value))
        {
          Channel = value;
        }
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the advice.
    /// </summary>
    public Advice Advice
    {
      get
      {
        return _Advice;
      }

      set
      {
        _Advice = value;
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the connection type for this connection attempt.
    /// </summary>
    public ConnectionType? ConnectionType
    {
      get
      {
        return _ConnectionType;
      }

      set
      {
        _ConnectionType = value;
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the supported connection types for this client.
    /// </summary>
    public ConnectionType[] SupportedConnectionTypes
    {
      get
      {
        return _SupportedConnectionTypes;
      }

      set
      {
        _SupportedConnectionTypes = value;
        IsDirty = true;
      }
    }


    /// <summary>
    /// Gets or sets the minimum version.
    /// </summary>
    public String MinimumVersion
    {
      get
      {
        return _MinimumVersion;
      }

      set
      {
        _MinimumVersion = value;
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the version.
    /// </summary>
    public String Version
    {
      get
      {
        return _Version;
      }

      set
      {
        _Version = value;
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the session ID which identifies the WebSync session.
    /// </summary>
    public Guid? SessionId
    {
      get
      {
        return VALMEBEX.Serializer.DeserializeGuid(GetExtensionValueJson(SessionIdExtensionName));
      }

      set
      {
        SetExtensionValueJson(SessionIdExtensionName, VALMEBEX.Serializer.SerializeGuid(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets the server timeout (in milliseconds).
    /// </summary>
    public Int32? ServerTimeout
    {
      get
      {
        return VALMEBEX.Serializer.DeserializeInteger(GetExtensionValueJson(ServerTimeoutExtensionName));
      }

      set
      {
        SetExtensionValueJson(ServerTimeoutExtensionName, VALMEBEX.Serializer.SerializeInteger(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the publishing client details of this request.
    /// </summary>
    public PublishingClient PublishingClient
    {
      get
      {
        // Each get deserializes again, so changes made to the returned object are lost unless it
        // is assigned back.
        return Serializer.DeserializePublishingClient(GetExtensionValueJson(PublishingClientExtensionName));
      }

      set
      {
        SetExtensionValueJson(PublishingClientExtensionName, Serializer.SerializePublishingClient(value), false);
        IsDirty = true;
      }
    }

    /// <summary>
    /// Gets or sets the notifying client details of this request.
    /// </summary>
    public NotifyingClient NotifyingClient
    {
      get
      {
        return Serializer.DeserializeNotifyingClient(GetExtensionValueJson(NotifyingClientExtensionName));
      }

      set
      {
        SetExtensionValueJson(NotifyingClientExtensionName, Serializer.SerializeNotifyingClient(value), false);
        IsDirty = true;
      }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Determines if the message is binding to the specified key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public Boolean IsBindingTo(String key)
    {
      if (Type != MessageType.Bind)
      {
        return false;
      }

      // A bind with no records is treated as binding to nothing, not as an error.
      if (Records == null)
      {
        return false;
      }

      foreach (var record in Records)
      {
        // Keys are compared with ordinal string equality, so case matters and a null key only
        // matches a null record key.
        if (record.Key == key)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Determines if the message is unbinding from the specified key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public Boolean IsUnbindingFrom(String key)
    {
      if (Type != MessageType.Unbind)
      {
        return false;
      }

      if (Records == null)
      {
        return false;
      }

      foreach (var record in Records)
      {
        if (record.Key == key)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Determines if the message is subscribing to the specified channel.
    /// </summary>
    /// <param name="channel">The channel.</param>
    /// <returns></returns>
    public Boolean IsSubscribingTo(String channel)
    {
      if (Type != MessageType.Subscribe)
      {
        return false;
      }

      if (Channels == null)
      {
        return false;
      }

      foreach (var c in Channels)
      {
        if (c == channel)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Determines if the message is unsubscribing from the specified channel.
    /// </summary>
    /// <param name="channel">The channel.</param>
    /// <returns></returns>
    public Boolean IsUnsubscribingFrom(String channel)
    {
      if (Type != MessageType.Unsubscribe)
      {
        return false;
      }

      if (Channels == null)
      {
        return false;
      }

      foreach (var c in Channels)
      {
        if (c == channel)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true if this is a connect message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsConnect()
    {
      return Type == MessageType.Connect;
    }

    /// <summary>
    /// Returns true if this is a disconnect message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsDisconnect()
    {
      return Type == MessageType.Disconnect;
    }

    /// <summary>
    /// Returns true if this is a bind message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsBind()
    {
      return Type == MessageType.Bind;
    }

    /// <summary>
    /// Returns true if this is an unbind message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsUnbind()
    {
      return Type == MessageType.Unbind;
    }

    /// <summary>
    /// Returns true if this is a subscribe message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsSubscribe()
    {
      return Type == MessageType.Subscribe;
    }

    /// <summary>
    /// Returns true if this is an unsubscribe message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsUnsubscribe()
    {
      return Type == MessageType.Unsubscribe;
    }

    /// <summary>
    /// Returns true if this is a service message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsService()
    {
      return Type == MessageType.Service;
    }

    /// <summary>
    /// Returns true if this is a publish message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsPublish()
    {
      return Type == MessageType.Publish;
    }

    /// <summary>
    /// Returns true if this is a notify message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsNotify()
    {
      return Type == MessageType.Notify;
    }

    /// <summary>
    /// Returns true if this is a stream message.
    /// </summary>
    /// <returns></returns>
    public Boolean IsStream()
    {
      return Type == MessageType.Stream;
    }

    /// <summary>
    /// Converts this message to its JSON representation without the data.
    /// </summary>
    /// <param name="dataBytes">The data bytes that were left out.</param>
    /// <param name="dataJson">The data JSON that was left out.</param>
    /// <returns></returns>
    private String ToJsonNoData(out Byte[] dataBytes, out String dataJson)
    {
      // The data field is cleared for a while and then put back; the lock stops two concurrent
      // binary serializations of this message from seeing each other's cleared state.
      lock(ToJsonNoDataLock)
      {
        String messageJson;
        if (IsBinary)
        {
          dataBytes = DataBytes;
          dataJson = null;

          // The payload is removed so the JSON header does not carry the raw bytes; they are
          // written after the header as a separate section.
          DataBytes = null;
          messageJson = ToJson();
          DataBytes = dataBytes;
        }
        else
        {
          dataBytes = null;
          dataJson = DataJson;

          DataJson = null;
          messageJson = ToJson();
          DataJson = dataJson;
        }
        return messageJson;
      }
    }

    #endregion

    #region Serialization

    /// <summary>
    /// Serializes this instance to its JSON representation.
    /// </summary>
    /// <returns></returns>
    public String ToJson()
    {
      return ToJson(this);
    }

    /// <summary>
    /// Serializes the specified instance to its JSON representation.
    /// </summary>
    /// <param name="message">The instance to serialize.</param>
    /// <returns></returns>
    public static String ToJson(Message message)
    {
      return Serializer.SerializeMessage(message);
    }

    /// <summary>
    /// Deserializes the specified JSON to its instance representation.
    /// </summary>
    /// <param name="messageJson">The JSON to deserialize.</param>
    /// <returns></returns>
    public static Message FromJson(String messageJson)
    {
      return Serializer.DeserializeMessage(messageJson);
    }

    /// <summary>
    /// Serializes the specified instances to their JSON representation.
    /// </summary>
    /// <param name="messages">The instances to serialize.</param>
    /// <returns></returns>
    public static String ToJsonMultiple(Message[] messages)
    {
      return Serializer.SerializeMessageArray(messages);
    }

    /// <summary>
    /// Deserializes the specified JSON to its instance representation.
    /// </summary>
    /// <param name="messagesJson">The JSON to deserialize.</param>
    /// <returns></returns>
    public static Message[] FromJsonMultiple(String messagesJson)
    {
      return Serializer.DeserializeMessageArray(messagesJson);
    }

    /// <summary>
    /// Serializes this instance to binary.
    /// </summary>
    /// <returns></returns>
    public Byte[] ToBinary()
    {
      return ToBinary(this);
    }

    /// <summary>
    /// Serializes the specified instance to binary.
    /// </summary>
    /// <param name="message">The instance to serialize.</param>
    /// <returns></returns>
    public static Byte[] ToBinary(Message message)
    {
      Byte[] binaryData = null;
      String jsonData = null;
      String messageJson = message.ToJsonNoData(out binaryData, out jsonData);
      // Binary framing needs a byte payload; a message that holds only JSON data cannot be framed,
      // and its JSON is put in the error text.
      if (binaryData == null)
      {
		if (jsonData == null)
		{
			throw new Exception("Message data bytes cannot be null.");
		}
		else
		{
			throw new Exception(String.Format("Message data bytes cannot be null (JSON: {0}).", jsonData));
		}
      }
      if (messageJson == null)
      {
        throw new Exception("Message JSON cannot be null.");
      }
      var messageBytes = Encoding.UTF8.GetBytes(messageJson);
      var messageBytesLength = messageBytes.Length;
      var dataBytesLength = binaryData.Length;
      // Layout: 4-byte JSON length, 4-byte data length, the JSON in UTF-8, then the data. For
      // example, a 20-byte header and 5 data bytes give 8+20+5 = 33 bytes.
      var bytes = new Byte[8 + messageBytesLength + dataBytesLength];
      var currentIndex = 0;
      // Lengths are written in network byte order through the helper, so reading them needs the
      // matching network-order conversion.
      BitAssistant.Copy(IntToBytes(messageBytesLength), 0, bytes, currentIndex, 4);
      currentIndex += 4;
      BitAssistant.Copy(IntToBytes(dataBytesLength), 0, bytes, currentIndex, 4);
      currentIndex += 4;
      BitAssistant.Copy(messageBytes, 0, bytes, currentIndex, messageBytesLength);
      currentIndex += messageBytesLength;
      BitAssistant.Copy(binaryData, 0, bytes, currentIndex, dataBytesLength);
      currentIndex += dataBytesLength;

      return bytes;
    }

    /// <summary>
    /// Deserializes the specified bytes to its instance representation.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <returns></returns>
    public static Message FromBinary(Byte[] bytes)
    {
      return FromBinary(bytes, 0);
    }

    /// <summary>
    /// Deserializes the specified bytes to its instance representation.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <param name="offset">The offset.</param>
    /// <returns></returns>
    public static Message FromBinary(Byte[] bytes, int offset)
    {
      var jsonBytesLength = BytesToInt(bytes, offset);
      // BytesToInt returns -1 when fewer than 4 bytes remain, so a negative length covers both a
      // short buffer and a corrupt prefix; in either case null is returned instead of throwing.
      if (jsonBytesLength < 0)
      {
        return null;
      }
      offset += 4;
      var dataBytesLength = BytesToInt(bytes, offset);
      if (dataBytesLength < 0)
      {
        return null;
      }
      offset += 4;
      // The length is compared with the bytes that remain, not with offset+length, so a very large
      // declared length cannot overflow the check.
      if (jsonBytesLength > bytes.Length - offset)
      {
        return null;
      }
      var messageBytes = BitAssistant.SubArray(bytes, offset, jsonBytesLength);
      offset += jsonBytesLength;
      if (dataBytesLength > bytes.Length - offset)
      {
        return null;
      }
      var dataBytes = BitAssistant.SubArray(bytes, offset, dataBytesLength);
      offset += dataBytesLength;

      var messageJson = Encoding.UTF8.GetString(messageBytes, 0, messageBytes.Length);
      // If FromJson returns null, the next line throws instead of returning null.
      var message = FromJson(messageJson);
      // The data is attached after parsing because the JSON header never carries it.
      message.DataBytes = dataBytes;
      return message;
    }

    /// <summary>
    /// Serializes the specified instances to their binary JSON representation.
    /// </summary>
    /// <param name="messages">The instances to serialize.</param>
    /// <returns></returns>
    public static Byte[] ToBinaryMultiple(Message[] messages)
    {
      // The 4 bytes at the start hold the count. Each message adds its own 4-byte length prefix:
      // two messages of 33 and 40 bytes give 4+37+44 = 85.
      Int32 length = 4;
      var messageByteList = new List<Byte[]>();
      foreach (var message in messages)
      {
        // Every message must have binary data, or ToBinary throws and the whole batch fails.
        var messageBytes = ToBinary(message);
        messageByteList.Add(messageBytes);
        length += 4 + messageBytes.Length;
      }
      var bytes = new Byte[length];
      Int32 position = 0;
      BitAssistant.Copy(IntToBytes(messageByteList.Count), 0, bytes, position, 4);
      position += 4;
      foreach (var messageBytes in messageByteList)
      {
        BitAssistant.Copy(IntToBytes(messageBytes.Length), 0, bytes, position, 4);
        position += 4;
        BitAssistant.Copy(messageBytes, 0, bytes, position, messageBytes.Length);
        position += messageBytes.Length;
      }
      return bytes;
    }

    /// <summary>
    /// Deserializes the specified bytes to its instance representations.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <returns></returns>
    public static Message[] FromBinaryMultiple(Byte[] bytes)
    {
      Int32 position = 0;
      var count = BytesToInt(bytes, position);
      // Any framing error makes the whole batch empty. Partial results are never returned.
      if (count < 0)
      {
        return new Message[0];
      }
      position += 4;
      // each message takes at least a 4-byte length prefix and an 8-byte header
      if (count > (bytes.Length - position) / 12)
      {
        return new Message[0];
      }
      var messages = new Message[count];
      for (Int32 k = 0; k < count; k++)
      {
        var length = BytesToInt(bytes, position);
        if (length < 0)
        {
          return new Message[0];
        }
        position += 4;
        if (length > bytes.Length - position)
        {
          return new Message[0];
        }
        // FromBinary reads from position and trusts its own inner lengths; the outer length only
        // moves position forward, so the two lengths are not checked against each other.
        var message = FromBinary(bytes, position);
        if (message == null)
        {
          return new Message[0];
        }
        position += length;
        messages[k] = message;
      }
      return messages;
    }

    /// <summary>
    /// Converts an integer to 4 bytes.
    /// </summary>
    /// <param name="i">The integer.</param>
    /// <returns></returns>
    private static Byte[] IntToBytes(Int32 i)
    {
      return BitAssistant.GetIntegerBytesNetwork(i);
    }

    /// <summary>
    /// Converts 4 bytes to an integer.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <param name="index">The starting index.</param>
    /// <returns></returns>
    private static Int32 BytesToInt(Byte[] bytes, Int32 index)
    {
      // Written as index + 4 on the right; an index near Int32.MaxValue would overflow, but the
      // callers only pass offsets inside the array.
      if (bytes.Length < (index + 4))
      {
        return -1;
      }
      return BitAssistant.ToIntegerNetwork(bytes, index);
    }

    #endregion

    private String _Id;
    private Guid? _ClientId;
    private String[] _Channels;
    private Record[] _Records;
    private String _BayeuxChannel;
    private Advice _Advice;
    private ConnectionType? _ConnectionType;
    private ConnectionType[] _SupportedConnectionTypes;
    private String _MinimumVersion;
    private String _Version;
    private Object ToJsonNoDataLock = new Object();
  }
}
