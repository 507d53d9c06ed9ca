using System;
using System.IO;
using System.Collections.Concurrent;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Stream link down arguments.
    /// </summary>
    public class StreamLinkDownArgs : LinkDownArgs
    {
        /// <summary>
        /// The stream that was just modified.
        /// </summary>
        public Stream Stream
        {
            get;
            internal set;
        }

        /// <summary>
        /// The index of the stream that was just modified.
        /// </summary>
        public int StreamIndex
        {
            get;
            internal set;
        }
    }

    /// <summary>
    /// Stream link initialization arguments.
    /// </summary>
    public class StreamLinkInitArgs : LinkInitArgs
    {
        /// <summary>
        /// The stream that was just modified.
        /// </summary>
        public Stream Stream
        {
            get;
            internal set;
        }

        /// <summary>
        /// The index of the stream that was just modified.
        /// </summary>
        public int StreamIndex
        {
            get;
            internal set;
        }
    }

    /// <summary>
    /// Stream link up arguments.
    /// </summary>
    public class StreamLinkUpArgs : LinkUpArgs
    {
        /// <summary>
        /// The stream that was just modified.
        /// </summary>
        public Stream Stream
        {
            get;
            internal set;
        }

        /// <summary>
        /// The index of the stream that was just modified.
        /// </summary>
        public int StreamIndex
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the negotiated stream that was just started.
        /// </summary>
        public Stream NegotiatedStream
        {
            get;
            internal set;
        }
    }

    /// <summary>
    /// Link offer/answer arguments.
    /// </summary>
    public class LinkOfferAnswerArgs : BaseLinkArgs
    {
        /// <summary>
        /// The offer/answer to send to the remote peer.
        /// </summary>
        public OfferAnswer OfferAnswer
        {
            get;
            internal set;
        }

        /// <summary>
        /// Serializes this LinkOfferAnswerArgs to JSON.
        /// </summary>
        /// <returns>The JSON-serialized LinkOfferAnswerArgs.</returns>
        public string ToJson()
        {
            // This forwards to the static overload so both forms share one serializer path.
            return LinkOfferAnswerArgs.ToJson(this);
        }

        /// <summary>
        /// Serializes a LinkOfferAnswerArgs to JSON.
        /// </summary>
        /// <param name="linkOfferAnswerArgs">The LinkOfferAnswerArgs.</param>
        /// <returns>The JSON-serialized LinkOfferAnswerArgs.</returns>
        public static string ToJson(LinkOfferAnswerArgs linkOfferAnswerArgs)
        {
            // The output format is defined entirely by Serializer.SerializeLinkOfferAnswerArgs.
            return Serializer.SerializeLinkOfferAnswerArgs(linkOfferAnswerArgs);
        }

        /// <summary>
        /// Deserializes a JSON-serialized LinkOfferAnswerArgs.
        /// </summary>
        /// <param name="linkOfferAnswerArgsJson">The JSON-serialized LinkOfferAnswerArgs.</param>
        /// <returns>The deserialized LinkOfferAnswerArgs.</returns>
        public static LinkOfferAnswerArgs FromJson(string linkOfferAnswerArgsJson)
        {
            return Serializer.DeserializeLinkOfferAnswerArgs(linkOfferAnswerArgsJson);
        }
    }

    /// <summary>
    /// Stream link RTCP receive arguments.
    /// </summary>
    public class StreamLinkReceiveRTCPArgs : LinkReceiveRTCPArgs
    {

    }

    /// <summary>
    /// Relay server authentication arguments.
    /// </summary>
    public class RelayAuthenticateArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RelayAuthenticateArgs"/> class.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="realm">The realm.</param>
        /// <param name="operation">The operation.</param>
        public RelayAuthenticateArgs(string username, string realm, RelayOperation operation)
        {
            // All three values are fixed at construction and exposed read-only.
            Username = username;
            Realm = realm;
            Operation = operation;
        }

        /// <summary>
        /// The username.
        /// </summary>
        public string Username
        {
            get;
            private set;
        }

        /// <summary>
        /// The realm.
        /// </summary>
        public string Realm
        {
            get;
            private set;
        }

        /// <summary>
        /// The operation.
        /// </summary>
        public RelayOperation Operation
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Relay server authentication results.
    /// </summary>
    public class RelayAuthenticateResult
    {
        /// <summary>
        /// The constructor is private, so instances come only from the two factories. Each factory
        /// sets exactly one credential and leaves the other null.
        /// </summary>
        private RelayAuthenticateResult()
        {

        }

        /// <summary>
        /// The password.
        /// </summary>
        public string Password
        {
            get;
            private set;
        }

        /// <summary>
        /// The long-term key bytes.
        /// </summary>
        public byte[] LongTermKeyBytes
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates relay authentication results from a password.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns>Relay authentication results.</returns>
        public static RelayAuthenticateResult FromPassword(string password)
        {
            // LongTermKeyBytes stays null here.
            return new RelayAuthenticateResult()
            {
                Password = password
            };
        }

        /// <summary>
        /// Creates relay authentication results from long-term key bytes.
        /// </summary>
        /// <param name="longTermKeyBytes">The long-term key bytes.</param>
        /// <returns>Relay authentication results.</returns>
        public static RelayAuthenticateResult FromLongTermKeyBytes(byte[] longTermKeyBytes)
        {
            // Password stays null here. The array is stored by reference, so later changes by the
            // caller are visible.
            return new RelayAuthenticateResult()
            {
                LongTermKeyBytes = longTermKeyBytes
            };
        }
    }

    /// <summary>
    /// Stream link RTP receive arguments.
    /// </summary>
    public class StreamLinkReceiveRTPArgs : LinkReceiveRTPArgs
    {

    }

    /// <summary>
    /// Link initialization arguments.
    /// </summary>
    public class LinkInitArgs : BaseLinkArgs
    {
        /// <summary>
        /// Whether or not this is the initiator role.
        /// </summary>
        public bool Initiator
        {
            get;
            internal set;
        }

        /// <summary>
        /// Serializes this LinkInitArgs to JSON.
        /// </summary>
        /// <returns>The JSON-serialized LinkInitArgs.</returns>
        public string ToJson()
        {
            // This forwards to the static overload so both forms share one serializer path.
            return LinkInitArgs.ToJson(this);
        }

        /// <summary>
        /// Serializes a LinkInitArgs to JSON.
        /// </summary>
        /// <param name="linkInitArgs">The LinkInitArgs.</param>
        /// <returns>The JSON-serialized LinkInitArgs.</returns>
        public static string ToJson(LinkInitArgs linkInitArgs)
        {
            return Serializer.SerializeLinkInitArgs(linkInitArgs);
        }

        /// <summary>
        /// Deserializes a JSON-serialized LinkInitArgs.
        /// </summary>
        /// <param name="linkInitArgsJson">The JSON-serialized LinkInitArgs.</param>
        /// <returns>The deserialized LinkInitArgs.</returns>
        public static LinkInitArgs FromJson(string linkInitArgsJson)
        {
            return Serializer.DeserializeLinkInitArgs(linkInitArgsJson);
        }
    }

    /// <summary>
    /// Link up arguments.
    /// </summary>
    public class LinkUpArgs : BaseLinkArgs
    {
        /// <summary>
        /// The negotiated streams.
        /// </summary>
        public Stream[] NegotiatedStreams
        {
            get;
            internal set;
        }

        /// <summary>
        /// Serializes this LinkUpArgs to JSON.
        /// </summary>
        /// <returns>The JSON-serialized LinkUpArgs.</returns>
        public string ToJson()
        {
            // This forwards to the static overload so both forms share one serializer path.
            return LinkUpArgs.ToJson(this);
        }

        /// <summary>
        /// Serializes a LinkUpArgs to JSON.
        /// </summary>
        /// <param name="linkUpArgs">The LinkUpArgs.</param>
        /// <returns>The JSON-serialized LinkUpArgs.</returns>
        public static string ToJson(LinkUpArgs linkUpArgs)
        {
            return Serializer.SerializeLinkUpArgs(linkUpArgs);
        }

        /// <summary>
        /// Deserializes a JSON-serialized LinkUpArgs.
        /// </summary>
        /// <param name="linkUpArgsJson">The JSON-serialized LinkUpArgs.</param>
        /// <returns>The deserialized LinkUpArgs.</returns>
        public static LinkUpArgs FromJson(string linkUpArgsJson)
        {
            return Serializer.DeserializeLinkUpArgs(linkUpArgsJson);
        }
    }

    /// <summary>
    /// Link down arguments.
    /// </summary>
    public class LinkDownArgs : BaseLinkArgs
    {
        /// <summary>
        /// An error.
        /// </summary>
        public Exception Exception
        {
            get;
            internal set;
        }

        /// <summary>
        /// The reason.
        /// </summary>
        public string Reason
        {
            get;
            internal set;
        }

        /// <summary>
        /// Whether or not the failure was caused by a timeout.
        /// </summary>
        public bool TimedOut
        {
            get;
            internal set;
        }

        /// <summary>
        /// Whether or not the failure was caused by an attempt to switch roles.
        /// </summary>
        public bool IsSwitchingRoles
        {
            get;
            internal set;
        }

        /// <summary>
        /// Whether or not a dead stream was detected.
        /// </summary>
        public bool DeadStreamDetected
        {
            get;
            internal set;
        }

        /// <summary>
        /// Whether or not a relay failure was detected.
        /// </summary>
        public bool RelayFailureDetected
        {
            get;
            internal set;
        }

        /// <summary>
        /// Whether or not a new offer was received.
        /// </summary>
        public bool NewOfferReceived
        {
            get;
            internal set;
        }

        /// <summary>
        /// Whether or not the calling code should initialize and retry. Only applicable if the IceLink object is currently handling initialization.
        /// </summary>
        public bool Retry
        {
            // This is the only property with a public setter. The event handler writes it to ask
            // the caller to initialize again.
            get;
            set;
        }

        /// <summary>
        /// Serializes this LinkDownArgs to JSON.
        /// </summary>
        /// <returns>The JSON-serialized LinkDownArgs.</returns>
        public string ToJson()
        {
            // This forwards to the static overload so both forms share one serializer path.
            return LinkDownArgs.ToJson(this);
        }

        /// <summary>
        /// Serializes a LinkDownArgs to JSON.
        /// </summary>
        /// <param name="linkDownArgs">The LinkDownArgs.</param>
        /// <returns>The JSON-serialized LinkDownArgs.</returns>
        public static string ToJson(LinkDownArgs linkDownArgs)
        {
            return Serializer.SerializeLinkDownArgs(linkDownArgs);
        }

        /// <summary>
        /// Deserializes a JSON-serialized LinkDownArgs.
        /// </summary>
        /// <param name="linkDownArgsJson">The JSON-serialized LinkDownArgs.</param>
        /// <returns>The deserialized LinkDownArgs.</returns>
        public static LinkDownArgs FromJson(string linkDownArgsJson)
        {
            return Serializer.DeserializeLinkDownArgs(linkDownArgsJson);
        }
    }
}
