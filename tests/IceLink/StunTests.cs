/*
 * Checks STUN message encoding and parsing through GetBytes and STUNMessage.ParseBytes. A
 * connectivity-check binding request round-trips with its attributes and a working integrity
 * check. A single changed byte is rejected by the fingerprint. A success response carries an
 * XOR-mapped address, and the connection-attempt indication keeps its own type. An error code is
 * mapped to its exception type. CreateCheck builds the shared request, keyed with
 * STUN.CreateShortTermKey of the given password, and the integrity checks are made against that
 * key.
 */
using System;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.IceLink
{
    public class StunCodecTests
    {
        private static STUNBindingRequest CreateCheck(string password)
        {
            // The connectivity check an ICE candidate pair sends (see ICECandidatePair.CreateBindingRequest).
            var request = new STUNBindingRequest();
            request.SetUsername(new STUNUsernameAttribute("remote:local"));
            request.SetPriority(new STUNPriorityAttribute(1853817087L));
            request.SetIceControlling(new STUNIceControllingAttribute(0x1122334455667788L));
            request.SetMessageIntegrity(new STUNMessageIntegrityAttribute(STUN.CreateShortTermKey(password)));
            request.SetFingerprint(new STUNFingerprintAttribute());
            return request;
        }

        [Fact]
        public void BindingRequestWithIntegrityAndFingerprintRoundTrips()
        {
            var request = CreateCheck("secret-password");
            byte[] bytes = request.GetBytes();

            var parsed = STUNMessage.ParseBytes(bytes);

            Assert.IsType<STUNBindingRequest>(parsed);
            Assert.Equal(request.TransactionId, parsed.TransactionId);
            Assert.Equal("remote:local", parsed.GetUsername().Value);
            Assert.Equal(1853817087L, parsed.GetPriority().Priority);
            Assert.Equal(0x1122334455667788L, parsed.GetIceControlling().Value);
            Assert.NotNull(parsed.GetFingerprint());
            // IsValid recomputes the HMAC with the given key. A key built from another password
            // gives a different HMAC, so the check fails.
            Assert.True(parsed.GetMessageIntegrity().IsValid(STUN.CreateShortTermKey("secret-password")));
            Assert.False(parsed.GetMessageIntegrity().IsValid(STUN.CreateShortTermKey("wrong-password")));
            // Integrity then fingerprint close the message (RFC 5389 15.4, 15.5).
            Assert.Equal(0x0008, BitAssistant.ToIntegerFromShortNetwork(bytes, bytes.Length - 32));
            // FINGERPRINT is the last 8 bytes (a 4-byte header plus a 4-byte CRC), so its type
            // sits at Length - 8. MESSAGE-INTEGRITY (a 4-byte header plus a 20-byte HMAC) lies
            // just before it, so its type sits at Length - 32.
            Assert.Equal(0x8028, BitAssistant.ToIntegerFromShortNetwork(bytes, bytes.Length - 8));
        }

        [Fact]
        public void CorruptedMessageFailsTheFingerprintCheck()
        {
            byte[] bytes = CreateCheck("secret-password").GetBytes();
            // Byte 25 lies in the first attribute's value, after the 20-byte header and the 4-byte
            // attribute header (offset 24 on), so the CRC no longer matches.
            bytes[25] ^= 0x01;

            // Any exception type is accepted, but its message must mention the checksum.
            var exception = Assert.ThrowsAny<Exception>(() => STUNMessage.ParseBytes(bytes));
            Assert.Contains("checksum", exception.Message);
        }

        [Fact]
        public void SuccessResponseCarriesTheXorMappedAddress()
        {
            var request = new STUNBindingRequest();
            var response = new STUNBindingResponse(request.TransactionId, true);
            response.SetXorMappedAddress(new STUNXorMappedAddressAttribute("127.0.0.1", 50123, request.TransactionId));

            // After the 20-byte header come the attribute's 4-byte header, one reserved byte and
            // one family byte. With XOR-MAPPED-ADDRESS as the only attribute, the port lies at 20
            // + 4 + 2 = 26.
            byte[] bytes = response.GetBytes();
            var parsed = (STUNBindingResponse)STUNMessage.ParseBytes(bytes);

            Assert.Equal(STUNMessageType.SuccessResponse, parsed.MessageType);
            Assert.Equal("127.0.0.1", parsed.GetXorMappedAddress().IPAddress);
            Assert.Equal(50123, parsed.GetXorMappedAddress().Port);
            // On the wire the port is XOR'd with the magic cookie, not written in the clear.
            Assert.NotEqual(50123, BitAssistant.ToIntegerFromShortNetwork(bytes, 20 + 4 + 2));
        }

        [Fact]
        public void ConnectionAttemptIndicationRoundTripsWithItsOwnMethod()
        {
            byte[] bytes = new STUNConnectionAttemptIndication().GetBytes();

            // The type field is the first two bytes in network order. Method 0x000C with the
            // indication class bit (0x0010) gives 0x001C.
            Assert.Equal(0x001C, BitAssistant.ToIntegerFromShortNetwork(bytes, 0));
            Assert.IsType<STUNConnectionAttemptIndication>(STUNMessage.ParseBytes(bytes));
        }

        [Fact]
        public void ErrorResponseCodeSelectsTheRegisteredException()
        {
            var response = new STUNAllocateResponse(new STUNAllocateRequest().TransactionId, false);
            // ERROR-CODE value: two reserved bytes, class 4, number 38 ('&'), the reason.
            response.SetErrorCode(STUNErrorCodeAttribute.FromValueBytes(System.Text.Encoding.ASCII.GetBytes("\0\0\u0004&Stale Nonce")));
            response.SetNonce(new STUNNonceAttribute("n0nce"));
            response.SetRealm(new STUNRealmAttribute("example.org"));
            var parsed = STUNMessage.ParseBytes(response.GetBytes());

            // Class 4 and number 38 give code 4 × 100 + 38 = 438. CreateException chooses the
            // exception type from that code and reads NONCE and REALM from the parsed message.
            var exception = STUNException.CreateException(parsed.GetErrorCode().Code, parsed);

            var staleNonce = Assert.IsType<STUNStaleNonceException>(exception);
            Assert.Equal("Stale Nonce", staleNonce.Message);
            Assert.Equal("n0nce", staleNonce.Nonce.Value);
            Assert.Equal("example.org", staleNonce.Realm.Value);
            // No exception type is registered for 599, so the result is null rather than a generic
            // exception.
            Assert.Null(STUNException.CreateException(599, parsed));
        }
    }
}
