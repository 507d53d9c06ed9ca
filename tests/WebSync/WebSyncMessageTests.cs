/*
 * Checks that messages, records and publications survive being written and read back through their
 * JSON forms, and that a batch of binary messages keeps its count, channel and payload bytes. Each
 * value is built, written with its type's To method, parsed with the matching From method, then
 * compared field by field.
 */
using System;
using VALMEBEX.WebSync;
using Xunit;
using Record = VALMEBEX.WebSync.Record;

namespace VALMEBEX.Tests.WebSync
{
    /// <summary>
    /// The wire model: JSON and binary forms of messages, records and publications.
    /// </summary>
    public class WebSyncMessageTests
    {
        [Fact]
        public void MessagesRecordsAndPublicationsRoundTrip()
        {
            var message = new Message("/chat") { DataJson = "{\"a\":[1,2]}", Id = "7", ClientId = Guid.NewGuid() };
            message.Tag = "t";
            // A single message goes through the multi-message JSON form, so index 0 holds the only
            // result.
            Message[] back = Message.FromJsonMultiple(Message.ToJsonMultiple(new[] { message }));
            Assert.Equal("/chat", back[0].Channel);
            Assert.Equal("{\"a\":[1,2]}", back[0].DataJson);
            Assert.Equal("t", back[0].Tag);
            // ClientId is a fresh Guid, so only an exact round trip of the value passes.
            Assert.Equal(message.ClientId, back[0].ClientId);

            // The third constructor argument sets Private, which the check below expects to come
            // back true.
            Record record = Record.FromJson(new Record("k", "{\"x\":true}", true).ToJson());
            Assert.Equal("k", record.Key);
            Assert.Equal("{\"x\":true}", record.ValueJson);
            Assert.True(record.Private);

            Publication publication = Publication.FromJson(new Publication("/news", "\"item\"", "tag").ToJson());
            Assert.Equal("/news", publication.Channel);
            Assert.Equal("\"item\"", publication.DataJson);
            Assert.Equal("tag", publication.Tag);

            // The payload includes 0 and 255, the lowest and highest byte values.
            var binary = new Message("/bin") { DataBytes = new byte[] { 0, 1, 2, 255 } };
            // The same message is sent twice, so the binary framing must split two identical
            // entries. Index 1 shows that the second one was decoded.
            Message[] fromBinary = Message.FromBinaryMultiple(Message.ToBinaryMultiple(new[] { binary, binary }));
            Assert.Equal(2, fromBinary.Length);
            Assert.Equal("/bin", fromBinary[1].Channel);
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, fromBinary[1].DataBytes);
        }
    }
}
