using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Representation of a <see cref="Message"/> as a byte array to optimize for the smallest possible network utilization.
  /// </summary>
  public class BinaryMessage
  {
    /// <summary>
    /// Converts a message, and its <see cref="Message.Data"/> contents, into a sequential array of bytes.
    /// </summary>
    /// <param name="message">The message to convert.</param>
    /// <returns>The binary representation of the message.</returns>
    public static byte[] ToBinary(Message message)
    {
      byte[] rawData = message.DataBytes;
      // Clearing DataJson keeps the payload out of the JSON text so it travels only as raw bytes.
      // This modifies the message that was passed in. A message without data sends no bytes;
      // JSON data that is not Base64 has no binary form and is refused before the message changes.
      if (rawData == null)
      {
        if (message.DataJson != null)
        {
          throw new Exception(String.Format("Message data bytes cannot be null (JSON: {0}).", message.DataJson));
        }
        rawData = new byte[0];
      }
      else
      {
        message.DataJson = null;
      }
      String json = message.ToJson();
      byte[] messageBytes = Encoding.UTF8.GetBytes(json);
      // The frame is a 4-byte JSON length, a 4-byte data length, the UTF-8 JSON, then the raw
      // data. Both lengths are byte counts.
      byte[] jsonLengthBytes = IntToBytes(messageBytes.Length);
      byte[] binLengthBytes = IntToBytes(rawData.Length);
      List<byte> concatenation = new List<byte>();
      concatenation.AddRange(jsonLengthBytes);
      concatenation.AddRange(binLengthBytes);
      concatenation.AddRange(messageBytes);
      concatenation.AddRange(rawData);
      return concatenation.ToArray();
    }

    /// <summary>
    /// Attempts to convert the binary representation of bytes into a message. If successful, <see cref="Message.DataBytes"/> will be
    /// available to read the byte stream.
    /// </summary>
    /// <param name="messageBytes">The messages in binary format.</param>
    /// <returns>The converted message, or null if the message could not convert.</returns>
    public static Message FromBinary(byte[] messageBytes)
    {
      if (messageBytes.Length < 8)
      {
        return null;
      }
      int jsonSize = BytesToInt(messageBytes, 0);
      int dataLength = BytesToInt(messageBytes, 4);
      // Lengths are checked by subtracting from the buffer size instead of adding them, so large
      // header values cannot overflow int. For example, a 20-byte buffer with jsonSize 10 allows
      // dataLength of at most 20 - 8 - 10 = 2.
      if (jsonSize < 0 || dataLength < 0 || jsonSize > messageBytes.Length - 8 || dataLength > messageBytes.Length - 8 - jsonSize)
      {
        return null;
      }
      byte[] jsonBytes = new byte[jsonSize];
      byte[] dataBytes = new byte[dataLength];
      Array.Copy(messageBytes, 8, jsonBytes, 0, jsonSize);
      Array.Copy(messageBytes, 8 + jsonSize, dataBytes, 0, dataLength);
      String json = Encoding.UTF8.GetString(jsonBytes, 0, jsonBytes.Length);
      Message message = Message.FromJson(json);
      message.DataBytes = dataBytes;
      return message;
    }

    /// <summary>
    /// Converts multiple messages, and their <see cref="Message.Data"/> contents, into a sequential array of bytes.
    /// </summary>
    /// <param name="messages">The messages to convert.</param>
    /// <returns>The binary representation of the messages.</returns>
    public static byte[] ToBinaryMultiple(Message[] messages)
    {
      List<byte> concatenation = new List<byte>();

      // The batch is a 4-byte message count, then each message as a 4-byte length followed by its
      // frame from ToBinary.
      int count = messages.Length;
      concatenation.AddRange(IntToBytes(count));
      foreach (Message msg in messages)
      {
        byte[] messageBytes = ToBinary(msg);
        byte[] messageLength = IntToBytes(messageBytes.Length);
        concatenation.AddRange(messageLength);
        concatenation.AddRange(messageBytes);
      }
      return concatenation.ToArray();
    }

    /// <summary>
    /// Attempts to convert the binary representation of bytes into multiple messages.
    /// Any data attached to the messages as available under <see cref="Message.DataBytes"/>.
    /// </summary>
    /// <param name="messagesBytes">The messages in binary format.</param>
    /// <returns>The converted messages, or null if the message could not convert.</returns>
    public static Message[] FromBinaryMultiple(byte[] messagesBytes)
    {
      List<Message> collection = new List<Message>();

      int messageCount = BytesToInt(messagesBytes, 0);
      int index = 4;
      for (int i = 0; i < messageCount; i++)
      {
        if (messagesBytes.Length < index + 4)
        {
          return null;
        }
        int messageLength = BytesToInt(messagesBytes, index);
        // The length must fit in the bytes left after its own 4-byte prefix.
        if (messageLength < 0 || messageLength > messagesBytes.Length - index - 4)
        {
          return null;
        }
        byte[] messageBytes = new byte[messageLength];
        Array.Copy(messagesBytes, index + 4, messageBytes, 0, messageLength);
        // A frame that FromBinary rejects is added to the result as null.
        Message message = FromBinary(messageBytes);
        collection.Add(message);
        // Advance past the 4-byte length prefix and the frame it describes.
        index += messageLength + 4;
      }
      return collection.ToArray();
    }

    #region Private Methods (2)

    private static byte[] IntToBytes(int i)
    {
      byte[] bytes = BitAssistant.GetIntegerBytes(i);
      // Lengths are written big-endian, so 258 becomes 00 00 01 02 whatever the host byte order
      // is.
      if (BitAssistant.IsLittleEndian())
      {
        Array.Reverse(bytes);
      }
      return bytes;
    }

    private static int BytesToInt(byte[] bytes, int index)
    {
      // A buffer shorter than 4 bytes reads as 0. In FromBinaryMultiple this turns such input into
      // a count of 0 and an empty array.
      if (bytes.Length < 4)
      {
        return 0;
      }
      byte[] data = new byte[4];
      Array.Copy(bytes, index, data, 0, 4);
      if (BitAssistant.IsLittleEndian()) { Array.Reverse(data); }
      return BitAssistant.ToInteger(data, 0);
    }

    #endregion Private Methods
  }
}
