/*
 * Encodes and decodes STUN messages. A static registry maps each message class name to a method
 * byte and a factory delegate. Each instance holds a message type, a 12-byte transaction ID and a
 * list of attributes. The static constructor fills the registry before any lookup. GetBytes
 * resolves the method by walking the concrete type's ancestors through the registry, writes the
 * 20-byte header and the attributes, then appends message integrity and fingerprint last, patching
 * the length field for each. ParseBytes reads the header, asks the registry for an instance by
 * method byte and type, then parses attributes into it one by one.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A native STUN message.
    /// </summary>
    public abstract class STUNMessage
    {
        /// <summary>
        /// GetBytes writes these four bytes into every header at offsets 4–7, and ParseBytes
        /// compares them byte for byte, rejecting any buffer that differs.
        /// </summary>
        internal static byte[] MagicCookie
        {
            get;
            private set;
        }

        /// <summary>
        /// Keyed by Type.Name, the simple class name without namespace, so two classes with the
        /// same name share one entry and the later registration replaces the earlier one. Each
        /// entry pairs the method byte with the factory that builds an instance.
        /// </summary>
        private static Dictionary<string, STUNMessageRegistration> RegisteredMessages = new Dictionary<string, STUNMessageRegistration>();
        /// <summary>
        /// RegisterMessage, UnregisterMessage, GetMethod and CreateMessage all take this lock
        /// around every access to RegisteredMessages.
        /// </summary>
        private static object RegisteredMessagesLock = new object();

        /// <summary>
        /// Runs once before the first use of any static member, so MagicCookie and the registry are
        /// filled before GetBytes or ParseBytes can read them.
        /// </summary>
        static STUNMessage()
        {
            MagicCookie = new byte[] { 0x21, 0x12, 0xA4, 0x42 };

            byte binding = 0x01;
            // Binding is method 1, and its factory handles all four message types.
            RegisterMessage(typeof(STUNBindingMessage), binding, CreateSTUNBindingMessage);

            byte allocate = 0x03;
            byte refresh = 0x04;
            byte send = 0x06;
            byte data = 0x07;
            byte createPermission = 0x08;
            byte channelBind = 0x09;
            byte connect = 0x0A;
            byte connectionBind = 0x0B;
            byte connectionAttempt = 0x0C;
            // Each relay method gets a distinct byte. CreateMessage finds a factory by this byte
            // alone, so two registrations sharing a byte would make the choice depend on
            // dictionary enumeration order.
            RegisterMessage(typeof(STUNAllocateMessage), allocate, CreateSTUNAllocateMessage);
            RegisterMessage(typeof(STUNRefreshMessage), refresh, CreateSTUNRefreshMessage);
            RegisterMessage(typeof(STUNSendMessage), send, CreateSTUNSendMessage);
            RegisterMessage(typeof(STUNDataMessage), data, CreateSTUNDataMessage);
            RegisterMessage(typeof(STUNCreatePermissionMessage), createPermission, CreateSTUNCreatePermissionMessage);
            RegisterMessage(typeof(STUNChannelBindMessage), channelBind, CreateSTUNChannelBindMessage);
            RegisterMessage(typeof(STUNConnectMessage), connect, CreateSTUNConnectMessage);
            RegisterMessage(typeof(STUNConnectionBindMessage), connectionBind, CreateSTUNConnectionBindMessage);
            RegisterMessage(typeof(STUNConnectionAttemptMessage), connectionAttempt, CreateSTUNConnectionAttemptMessage);
        }

        /// <summary>
        /// Create a request, indication, or response.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        /// <param name="transactionId">The transaction ID.</param>
        /// <returns></returns>
        protected STUNMessage(STUNMessageType messageType, byte[] transactionId)
        {
            // Twelve bytes fill header bytes 8–19 exactly. Any other length would shift the offset
            // 20 where ParseBytes and GetBytes place the attributes.
            if (transactionId.Length != 12)
            {
                throw new Exception("transactionId must be exactly 12 bytes.");
            }
            MessageType = messageType;
            TransactionId = transactionId;
            // Every message starts with no attributes; entries are added only through
            // SetAttribute.
            AttributeList = new List<STUNAttribute>();
        }

        /// <summary>
        /// Factory for method 1, which picks the binding class by message type. Request and any
        /// unlisted type fall to the request class.
        /// </summary>
        private static STUNMessage CreateSTUNBindingMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                default:
                case STUNMessageType.Request:
                    // Request and indication constructors receive no transaction ID here;
                    // ParseBytes overwrites TransactionId on the returned object afterwards.
                    return new STUNBindingRequest();
                case STUNMessageType.Indication:
                    return new STUNBindingIndication();
                case STUNMessageType.SuccessResponse:
                    return new STUNBindingResponse(e.TransactionId, true);
                case STUNMessageType.ErrorResponse:
                    return new STUNBindingResponse(e.TransactionId, false);
            }
        }

        /// <summary>
        /// Request, Indication and any unlisted type all yield an allocate request. Only the two
        /// response types get the transaction ID and a success flag: true for SuccessResponse,
        /// false for ErrorResponse.
        /// </summary>
        private static STUNMessage CreateSTUNAllocateMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                default:
                case STUNMessageType.Request:
                case STUNMessageType.Indication:
                    return new STUNAllocateRequest();
                case STUNMessageType.SuccessResponse:
                    return new STUNAllocateResponse(e.TransactionId, true);
                case STUNMessageType.ErrorResponse:
                    return new STUNAllocateResponse(e.TransactionId, false);
            }
        }

        /// <summary>
        /// Same mapping as allocate, applied to refresh.
        /// </summary>
        private static STUNMessage CreateSTUNRefreshMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                default:
                case STUNMessageType.Request:
                case STUNMessageType.Indication:
                    return new STUNRefreshRequest();
                case STUNMessageType.SuccessResponse:
                    return new STUNRefreshResponse(e.TransactionId, true);
                case STUNMessageType.ErrorResponse:
                    return new STUNRefreshResponse(e.TransactionId, false);
            }
        }

        /// <summary>
        /// Send has a single class, so every message type, responses included, yields a send
        /// indication.
        /// </summary>
        private static STUNMessage CreateSTUNSendMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                case STUNMessageType.Indication:
                    default:
                        return new STUNSendIndication();
            }
        }

        /// <summary>
        /// Data likewise yields a data indication for every message type.
        /// </summary>
        private static STUNMessage CreateSTUNDataMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                case STUNMessageType.Indication:
                    default:
                        return new STUNDataIndication();
            }
        }

        /// <summary>
        /// Same request/response mapping as allocate, for create-permission.
        /// </summary>
        private static STUNMessage CreateSTUNCreatePermissionMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                default:
                case STUNMessageType.Request:
                case STUNMessageType.Indication:
                    return new STUNCreatePermissionRequest();
                case STUNMessageType.SuccessResponse:
                    return new STUNCreatePermissionResponse(e.TransactionId, true);
                case STUNMessageType.ErrorResponse:
                    return new STUNCreatePermissionResponse(e.TransactionId, false);
            }
        }

        /// <summary>
        /// Same request/response mapping as allocate, for channel bind.
        /// </summary>
        private static STUNMessage CreateSTUNChannelBindMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                default:
                case STUNMessageType.Request:
                case STUNMessageType.Indication:
                    return new STUNChannelBindRequest();
                case STUNMessageType.SuccessResponse:
                    return new STUNChannelBindResponse(e.TransactionId, true);
                case STUNMessageType.ErrorResponse:
                    return new STUNChannelBindResponse(e.TransactionId, false);
            }
        }

        /// <summary>
        /// Same request/response mapping as allocate, for connect.
        /// </summary>
        private static STUNMessage CreateSTUNConnectMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                default:
                case STUNMessageType.Request:
                case STUNMessageType.Indication:
                    return new STUNConnectRequest();
                case STUNMessageType.SuccessResponse:
                    return new STUNConnectResponse(e.TransactionId, true);
                case STUNMessageType.ErrorResponse:
                    return new STUNConnectResponse(e.TransactionId, false);
            }
        }

        /// <summary>
        /// Same request/response mapping as allocate, for connection bind.
        /// </summary>
        private static STUNMessage CreateSTUNConnectionBindMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                default:
                case STUNMessageType.Request:
                case STUNMessageType.Indication:
                    return new STUNConnectionBindRequest();
                case STUNMessageType.SuccessResponse:
                    return new STUNConnectionBindResponse(e.TransactionId, true);
                case STUNMessageType.ErrorResponse:
                    return new STUNConnectionBindResponse(e.TransactionId, false);
            }
        }

        /// <summary>
        /// Connection attempt yields an indication for every message type.
        /// </summary>
        private static STUNMessage CreateSTUNConnectionAttemptMessage(STUNMessageCreationArgs e)
        {
            switch (e.MessageType)
            {
                case STUNMessageType.Indication:
                    default:
                        return new STUNConnectionAttemptIndication();
            }
        }

        /// <summary>
        /// Adds or overwrites the entry for this class name. Re-registering a type replaces its
        /// method and factory rather than adding a second entry.
        /// </summary>
        internal static void RegisterMessage(Type type, byte method, STUNMessageCreationDelegate creationDelegate)
        {
            lock (RegisteredMessagesLock)
            {
                RegisteredMessages[type.Name] = new STUNMessageRegistration(method, creationDelegate);
            }
        }

        /// <summary>
        /// Returns false if the name was not registered. After removal, GetMethod for a subclass
        /// falls through to any still-registered ancestor, or to 0. ParseBytes returns null for a
        /// method byte that no remaining entry has.
        /// </summary>
        internal static bool UnregisterMessage(Type type)
        {
            lock (RegisteredMessagesLock)
            {
                return RegisteredMessages.Remove(type.Name);
            }
        }

        /// <summary>
        /// Get the method for a given message type.
        /// </summary>
        /// <returns></returns>
        public static byte GetMethod(Type type)
        {
            // The lock is released before recursing, so the walk up the hierarchy takes it once
            // per level.
            lock (RegisteredMessagesLock)
            {
                STUNMessageRegistration registration = null;
                if (RegisteredMessages.TryGetValue(type.Name, out registration))
                {
                    return registration.Method;
                }
            }
            // With no entry for this name, the method comes from the parent class, so a subclass
            // inherits its ancestor's method. The walk ends at object, whose BaseType is null, and
            // returns 0. For example, if only STUNAllocateMessage is registered, any class
            // deriving from it resolves to 3.
            Type baseType = type.BaseType;
            if (baseType != null)
            {
                return GetMethod(baseType);
            }
            return 0;
        }

        /// <summary>
        /// Create a message based on its method and type.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="messageType">The message type.</param>
        /// <param name="transactionId">The transaction ID.</param>
        /// <returns></returns>
        public static STUNMessage CreateMessage(byte method, STUNMessageType messageType, byte[] transactionId)
        {
            // Scans all registrations in order and returns the first whose method byte matches;
            // the factory runs while the lock is held.
            lock (RegisteredMessagesLock)
            {
                foreach (string name in RegisteredMessages.Keys)
                {
                    STUNMessageRegistration registration = RegisteredMessages[name];
                    if (registration.Method == method)
                    {
                        // The message type and transaction ID reach the factory through
                        // STUNMessageCreationArgs.
                        return registration.CreationDelegate(new STUNMessageCreationArgs(messageType, transactionId));
                    }
                }
            }
            // No registration has this method byte.
            return null;
        }

        /// <summary>
        /// Create a sibling message based off a given message type..
        /// </summary>
        /// <param name="type"></param>
        /// <param name="messageType"></param>
        /// <param name="transactionId"></param>
        /// <returns></returns>
        public static STUNMessage CreateSiblingMessage(Type type, STUNMessageType messageType, byte[] transactionId)
        {
            // Resolves the method from the parent of the given type, not the type itself. Passing
            // a class derived from a registered message class therefore yields another message of
            // that method, with the requested message type and transaction ID.
            return CreateMessage(GetMethod(type.BaseType), messageType, transactionId);
        }

        /// <summary>
        /// Builds the two type bytes. Byte 0 is 0x00 for requests and indications and 0x01 for
        /// responses. Byte 1 is the method, with 0x10 set for indications and error responses.
        /// Example: method 0x03 as ErrorResponse gives {0x01, 0x13}, which ParseBytes reads back as
        /// method 3, ErrorResponse.
        /// </summary>
        private static byte[] GetTypeBytes(byte method, STUNMessageType messageType)
        {
            byte[] typeBytes = new byte[2];

            //Class
            if (messageType == STUNMessageType.Request || messageType == STUNMessageType.Indication)
            {
                typeBytes[0] = 0x00;
            }
            else
            {
                typeBytes[0] = 0x01;
            }

            //Type
            if (messageType == STUNMessageType.Request || messageType == STUNMessageType.SuccessResponse)
            {
                typeBytes[1] = method;
            }
            else
            {
                typeBytes[1] = (byte)(method | 0x10);
            }

            return typeBytes;
        }

        /// <summary>
        /// The client message type - request, indication, or response.
        /// </summary>
        public STUNMessageType MessageType
        {
            get;
            private set;
        }

        /// <summary>
        /// A 12-byte transaction ID.
        /// </summary>
        public byte[] TransactionId
        {
            get;
            private set;
        }

        /// <summary>
        /// Backing list for all typed getters and setters. SetAttribute keeps at most one entry of
        /// each exact runtime type.
        /// </summary>
        List<STUNAttribute> AttributeList
        {
            get;
            set;
        }

        /// <summary>
        /// Retrieve a STUN attributes from the message.
        /// </summary>
        public STUNAttribute[] Attributes
        {
            // Returns a new array on each call, so editing it leaves the message unchanged; use
            // the Set methods to change attributes.
            get { return AttributeList.ToArray(); }
        }
        /// <summary>
        /// GetAlternateServer.
        /// </summary>
        public STUNAlternateServerAttribute GetAlternateServer()
        {
            // Like every typed getter below, returns null when no attribute of exactly this type
            // is present.
            return (STUNAlternateServerAttribute)GetAttribute(typeof(STUNAlternateServerAttribute));
        }

        /// <summary>
        /// SetAlternateServer.
        /// </summary>
        public void SetAlternateServer(STUNAlternateServerAttribute attribute)
        {
            // Like every typed setter below, removes any attribute of the same type and appends
            // this one at the end of the list.
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetErrorCode.
        /// </summary>
        public STUNErrorCodeAttribute GetErrorCode()
        {
            return (STUNErrorCodeAttribute)GetAttribute(typeof(STUNErrorCodeAttribute));
        }

        /// <summary>
        /// SetErrorCode.
        /// </summary>
        public void SetErrorCode(STUNErrorCodeAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetFingerprint.
        /// </summary>
        public STUNFingerprintAttribute GetFingerprint()
        {
            // GetBytes always writes the fingerprint last, after message integrity, wherever it
            // sits in the list.
            return (STUNFingerprintAttribute)GetAttribute(typeof(STUNFingerprintAttribute));
        }

        /// <summary>
        /// SetFingerprint.
        /// </summary>
        public void SetFingerprint(STUNFingerprintAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetMappedAddress.
        /// </summary>
        public STUNMappedAddressAttribute GetMappedAddress()
        {
            return (STUNMappedAddressAttribute)GetAttribute(typeof(STUNMappedAddressAttribute));
        }

        /// <summary>
        /// SetMappedAddress.
        /// </summary>
        public void SetMappedAddress(STUNMappedAddressAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetMessageIntegrity.
        /// </summary>
        public STUNMessageIntegrityAttribute GetMessageIntegrity()
        {
            // GetBytes writes message integrity after all body attributes, wherever it sits in the
            // list.
            return (STUNMessageIntegrityAttribute)GetAttribute(typeof(STUNMessageIntegrityAttribute));
        }

        /// <summary>
        /// SetMessageIntegrity.
        /// </summary>
        public void SetMessageIntegrity(STUNMessageIntegrityAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetNonce.
        /// </summary>
        public STUNNonceAttribute GetNonce()
        {
            return (STUNNonceAttribute)GetAttribute(typeof(STUNNonceAttribute));
        }

        /// <summary>
        /// SetNonce.
        /// </summary>
        public void SetNonce(STUNNonceAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetRealm.
        /// </summary>
        public STUNRealmAttribute GetRealm()
        {
            return (STUNRealmAttribute)GetAttribute(typeof(STUNRealmAttribute));
        }

        /// <summary>
        /// SetRealm.
        /// </summary>
        public void SetRealm(STUNRealmAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetSoftware.
        /// </summary>
        public STUNSoftwareAttribute GetSoftware()
        {
            return (STUNSoftwareAttribute)GetAttribute(typeof(STUNSoftwareAttribute));
        }

        /// <summary>
        /// SetSoftware.
        /// </summary>
        public void SetSoftware(STUNSoftwareAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetUnknownAttributes.
        /// </summary>
        public STUNUnknownAttributesAttribute GetUnknownAttributes()
        {
            return (STUNUnknownAttributesAttribute)GetAttribute(typeof(STUNUnknownAttributesAttribute));
        }

        /// <summary>
        /// SetUnknownAttributes.
        /// </summary>
        public void SetUnknownAttributes(STUNUnknownAttributesAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetUsername.
        /// </summary>
        public STUNUsernameAttribute GetUsername()
        {
            return (STUNUsernameAttribute)GetAttribute(typeof(STUNUsernameAttribute));
        }

        /// <summary>
        /// SetUsername.
        /// </summary>
        public void SetUsername(STUNUsernameAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetXorMappedAddress.
        /// </summary>
        public STUNXorMappedAddressAttribute GetXorMappedAddress()
        {
            return (STUNXorMappedAddressAttribute)GetAttribute(typeof(STUNXorMappedAddressAttribute));
        }

        /// <summary>
        /// SetXorMappedAddress.
        /// </summary>
        public void SetXorMappedAddress(STUNXorMappedAddressAttribute attribute)
        {
            SetAttribute(attribute);
        }
        ///ICE macros.

        /// <summary>
        /// GetIceControlled.
        /// </summary>
        public STUNIceControlledAttribute GetIceControlled()
        {
            return (STUNIceControlledAttribute)GetAttribute(typeof(STUNIceControlledAttribute));
        }

        /// <summary>
        /// SetIceControlled.
        /// </summary>
        public void SetIceControlled(STUNIceControlledAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetIceControlling.
        /// </summary>
        public STUNIceControllingAttribute GetIceControlling()
        {
            return (STUNIceControllingAttribute)GetAttribute(typeof(STUNIceControllingAttribute));
        }

        /// <summary>
        /// SetIceControlling.
        /// </summary>
        public void SetIceControlling(STUNIceControllingAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetPriority.
        /// </summary>
        public STUNPriorityAttribute GetPriority()
        {
            return (STUNPriorityAttribute)GetAttribute(typeof(STUNPriorityAttribute));
        }

        /// <summary>
        /// SetPriority.
        /// </summary>
        public void SetPriority(STUNPriorityAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetUseCandidate.
        /// </summary>
        public STUNUseCandidateAttribute GetUseCandidate()
        {
            return (STUNUseCandidateAttribute)GetAttribute(typeof(STUNUseCandidateAttribute));
        }

        /// <summary>
        /// SetUseCandidate.
        /// </summary>
        public void SetUseCandidate(STUNUseCandidateAttribute attribute)
        {
            SetAttribute(attribute);
        }
        ///TURN macros.

        /// <summary>
        /// GetChannelNumber.
        /// </summary>
        public STUNChannelNumberAttribute GetChannelNumber()
        {
            return (STUNChannelNumberAttribute)GetAttribute(typeof(STUNChannelNumberAttribute));
        }

        /// <summary>
        /// SetChannelNumber.
        /// </summary>
        public void SetChannelNumber(STUNChannelNumberAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetConnectionId.
        /// </summary>
        public STUNConnectionIdAttribute GetConnectionId()
        {
            return (STUNConnectionIdAttribute)GetAttribute(typeof(STUNConnectionIdAttribute));
        }

        /// <summary>
        /// SetConnectionId.
        /// </summary>
        public void SetConnectionId(STUNConnectionIdAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetData.
        /// </summary>
        public STUNDataAttribute GetData()
        {
            return (STUNDataAttribute)GetAttribute(typeof(STUNDataAttribute));
        }

        /// <summary>
        /// SetData.
        /// </summary>
        public void SetData(STUNDataAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetDontFragment.
        /// </summary>
        public STUNDontFragmentAttribute GetDontFragment()
        {
            return (STUNDontFragmentAttribute)GetAttribute(typeof(STUNDontFragmentAttribute));
        }

        /// <summary>
        /// SetDontFragment.
        /// </summary>
        public void SetDontFragment(STUNDontFragmentAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetEvenPort.
        /// </summary>
        public STUNEvenPortAttribute GetEvenPort()
        {
            return (STUNEvenPortAttribute)GetAttribute(typeof(STUNEvenPortAttribute));
        }

        /// <summary>
        /// SetEvenPort.
        /// </summary>
        public void SetEvenPort(STUNEvenPortAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetLifetime.
        /// </summary>
        public STUNLifetimeAttribute GetLifetime()
        {
            return (STUNLifetimeAttribute)GetAttribute(typeof(STUNLifetimeAttribute));
        }

        /// <summary>
        /// SetLifetime.
        /// </summary>
        public void SetLifetime(STUNLifetimeAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetRequestedTransport.
        /// </summary>
        public STUNRequestedTransportAttribute GetRequestedTransport()
        {
            return (STUNRequestedTransportAttribute)GetAttribute(typeof(STUNRequestedTransportAttribute));
        }

        /// <summary>
        /// SetRequestedTransport.
        /// </summary>
        public void SetRequestedTransport(STUNRequestedTransportAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetReservationToken.
        /// </summary>
        public STUNReservationTokenAttribute GetReservationToken()
        {
            return (STUNReservationTokenAttribute)GetAttribute(typeof(STUNReservationTokenAttribute));
        }

        /// <summary>
        /// SetReservationToken.
        /// </summary>
        public void SetReservationToken(STUNReservationTokenAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetXorPeerAddress.
        /// </summary>
        public STUNXorPeerAddressAttribute GetXorPeerAddress()
        {
            return (STUNXorPeerAddressAttribute)GetAttribute(typeof(STUNXorPeerAddressAttribute));
        }

        /// <summary>
        /// SetXorPeerAddress.
        /// </summary>
        public void SetXorPeerAddress(STUNXorPeerAddressAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetXorRelayedAddress.
        /// </summary>
        public STUNXorRelayedAddressAttribute GetXorRelayedAddress()
        {
            return (STUNXorRelayedAddressAttribute)GetAttribute(typeof(STUNXorRelayedAddressAttribute));
        }

        /// <summary>
        /// SetXorRelayedAddress.
        /// </summary>
        public void SetXorRelayedAddress(STUNXorRelayedAddressAttribute attribute)
        {
            SetAttribute(attribute);
        }
        /// <summary>
        /// GetRequestedAddressFamily.
        /// </summary>
        public STUNRequestedAddressFamilyAttribute GetRequestedAddressFamily()
        {
            return (STUNRequestedAddressFamilyAttribute)GetAttribute(typeof(STUNRequestedAddressFamilyAttribute));
        }

        /// <summary>
        /// SetRequestedAddressFamily.
        /// </summary>
        public void SetRequestedAddressFamily(STUNRequestedAddressFamilyAttribute attribute)
        {
            SetAttribute(attribute);
        }

        internal static byte[] GenerateTransactionId()
        {
            // Takes the first 12 of the 16 bytes of a new GUID, the exact length the constructor
            // requires.
            return BitAssistant.SubArray(Guid.NewGuid().ToByteArray(), 0, 12);
        }

        internal STUNAttribute GetAttribute(Type attributeType)
        {
            // Compares exact runtime types, so a subclass of attributeType does not match. Returns
            // the first match, or null if there is none.
            foreach (STUNAttribute attribute in AttributeList)
            {
                if (attribute.GetType() == attributeType)
                {
                    return attribute;
                }
            }
            return null;
        }

        internal void SetAttribute<T>(T attribute) where T : STUNAttribute
        {
            // Removes every attribute with the same runtime type as the new one, then appends it,
            // so a replaced attribute moves to the end. ParseBytes relies on this: when an
            // attribute type repeats, only the last occurrence is kept.
            for (int i = 0; i < AttributeList.Count; i++)
            {
                STUNAttribute attr = AttributeList[i];
                if (attr.GetType() == attribute.GetType())
                {
                    AttributeList.RemoveAt(i);
                    // Steps back after RemoveAt so the element that shifted into position i is
                    // still checked.
                    i--;
                }
            }
            AttributeList.Add(attribute);
        }

        /// <summary>
        /// Get a byte[] representation of this message.
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            ByteCollection bytes = new ByteCollection();

            //Create the method bytes.
            byte method = GetMethod(this.GetType().BaseType);
            // The method is resolved from the concrete class's parent and its ancestors. A result
            // of 0 means none of them is registered, and the message cannot be encoded.
            if (method == 0)
            {
                throw new Exception("Message method unknown. See STUNMessage.RegisterMessage to register the message method.");
            }
            byte[] methodBytes = GetTypeBytes(method, MessageType);

            //Handle fingerprint/message integrity
            STUNFingerprintAttribute attrFingerprint = null;
            STUNMessageIntegrityAttribute attrMessageIntegrity = null;
            ByteCollection attributeBytes = new ByteCollection();
            // Message integrity and fingerprint are held back so they can be appended in a fixed
            // order at the end. Every other attribute is serialized in list order.
            foreach (STUNAttribute attr in AttributeList)
            {
                if (attr is STUNFingerprintAttribute)
                {
                    attrFingerprint = (STUNFingerprintAttribute)attr;
                    continue;
                }
                else if (attr is STUNMessageIntegrityAttribute)
                {
                    attrMessageIntegrity = (STUNMessageIntegrityAttribute)attr;
                    continue;
                }
                // Each attr.GetBytes result is a full encoded attribute; their total size becomes
                // the initial declared length.
                attributeBytes.AddRange(attr.GetBytes());
            }

            //Finalize message bcefore fingerprint.
            bytes.AddRange(methodBytes);
            // The declared length counts only attribute bytes and never includes the 20-byte
            // header.
            int messageLength = attributeBytes.Count;
            // Written as two bytes in network order at offsets 2–3.
            byte[] messageLengthBytes = BitAssistant.GetShortBytesFromIntegerNetwork(messageLength);
            bytes.AddRange(messageLengthBytes);
            bytes.AddRange(MagicCookie);
            bytes.AddRange(TransactionId);
            bytes.AddRange(attributeBytes);

            //Add the message integrity (if necessary).
            if (attrMessageIntegrity != null)
            {
                // The length field is raised by 24, the size counted for the integrity attribute,
                // before integrity is computed, so the bytes passed in already declare it.
                // Example: 36 bytes of body attributes become a declared length of 60.
                messageLength += 24;
                messageLengthBytes = BitAssistant.GetShortBytesFromIntegerNetwork(messageLength);
                // Replaces bytes 2–3 in place; removing and then inserting two bytes keeps every
                // later byte at its offset.
                bytes.RemoveRange(2, 2);
                bytes.InsertRange(2, messageLengthBytes);
                // Receives the whole message so far: the header with the updated length plus all
                // body attributes, without the fingerprint.
                bytes.AddRange(attrMessageIntegrity.GetBytes(bytes.ToArray()));
            }

            //Add the fingerprint (if necessary).
            if (attrFingerprint != null)
            {
                // Same step for the fingerprint, adding 8 bytes and computing it over everything
                // before it, integrity included. Continuing the example, 60 becomes 68; with no
                // integrity, 36 would become 44.
                messageLength += 8;
                messageLengthBytes = BitAssistant.GetShortBytesFromIntegerNetwork(messageLength);
                bytes.RemoveRange(2, 2);
                bytes.InsertRange(2, messageLengthBytes);
                bytes.AddRange(attrFingerprint.GetBytes(bytes.ToArray()));
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Attempt to parse the bytes into a STUNMessage object. Accepts buffers that
        /// contain a full STUNMessage or just at least one, or that are exactly one STUNMessage in length.
        /// </summary>
        /// <param name="bytes">A byte[] representation.</param>
        /// <returns>A STUNMessage object if the parse succeeded; null otherwise.</returns>
        public static STUNMessage ParseBytes(byte[] bytes)
        {
            int length = 0;
            // The discarded length is 20 plus the declared length, or 0 when the buffer is
            // rejected before the header is read.
            return ParseBytes(bytes, out length);
        }

        /// <summary>
        /// Attempt to parse the bytes into a STUNMessage object. Accepts buffers that
        /// contain a full STUNMessage or just at least one.
        /// </summary>
        /// <param name="bytes">A byte[] representation.</param>
        /// <returns>A STUNMessage object if the parse succeeded; null otherwise.</returns>
        public static STUNMessage ParseBytes(byte[] bytes, out int length)
        {
            // Rejects null, anything shorter than the 20-byte header, and a first byte above 1,
            // which GetTypeBytes never writes. In this case length is 0.
            if (bytes == null || bytes.Length < 20 || BitAssistant.CastInteger(bytes[0]) > 1)
            {
                length = 0;
                return null;
            }

            //method bytes
            byte[] methodBytes = BitAssistant.SubArray(bytes, 0, 2);

            //method
            byte method = (byte)(methodBytes[1] & 15);

            //Check high order bits.
            byte cTwoBits = (byte)(methodBytes[0] & 1);
            // Bit 0 of byte 0 and bit 0x10 of byte 1 select the type, reversing GetTypeBytes: 0/0
            // Request, 1/0 SuccessResponse, 1/16 ErrorResponse, 0/16 Indication. Only the low four
            // bits of byte 1 are kept as the method.
            byte mTwoBits = (byte)(methodBytes[1] & 16);

            //message type
            STUNMessageType messageType = STUNMessageType.Request;
            if (cTwoBits == 1 && mTwoBits == 0)
            {
                messageType = STUNMessageType.SuccessResponse;
            }
            else if (cTwoBits == 1 && mTwoBits == 16)
            {
                messageType = STUNMessageType.ErrorResponse;
            }
            else if (cTwoBits == 0 && mTwoBits == 16)
            {
                messageType = STUNMessageType.Indication;
            }

            //message length bytes
            byte[] messageLengthBytes = BitAssistant.SubArray(bytes, 2, 2);

            //message length
            int messageLength = BitAssistant.ToShortNetwork(messageLengthBytes, 0);

            // Total size is the 20-byte header plus the declared length. This value is returned
            // through length even when the method then returns null. Example: a declared length of
            // 44 means 64 bytes, so a 50-byte buffer returns null with length 64. Bytes beyond
            // length are ignored.
            length = 20 + messageLength;
            if (bytes.Length < length)
            {
                return null;
            }

            //magic cookie bytes
            byte[] magicCookieBytes = BitAssistant.SubArray(bytes, 4, 4);

            //Validate the magic cookie.
            for (int c = 0; c < MagicCookie.Length; c++)
            {
                // Any byte differing from MagicCookie rejects the buffer.
                if (MagicCookie[c] != magicCookieBytes[c])
                {
                    return null;
                }
            }

            //transaction ID bytes
            byte[] transactionIdBytes = BitAssistant.SubArray(bytes, 8, 12);

            //Creat a message from method, message type, and transaction ID.
            STUNMessage message = CreateMessage(method, messageType, transactionIdBytes);
            // No registration has this method byte.
            if (message == null)
            {
                return null;
            }

            //transaction ID
            message.TransactionId = transactionIdBytes;

            //Retrieve attribute bytes.
            byte[] attributeBytes = BitAssistant.SubArray(bytes, 20, messageLength);

            //Read in attributes.
            int index = 0;
            // Each pass reads one attribute starting at index, an offset into attributeBytes.
            while (true)
            {
                short aLength = STUNAttribute.GetLength(BitAssistant.SubArray(attributeBytes, index));
                // A negative length from GetLength ends parsing; apart from an overrunning
                // attribute, this is the loop's only exit.
                if (aLength < 0)
                {
                    break;
                }
                // Adds the 4-byte attribute header to the value length; padding is not included.
                int attributeLength = aLength + 4;
                // An attribute claiming more bytes than remain ends parsing. Attributes already
                // read are kept, and the message is still returned.
                if (attributeLength > attributeBytes.Length - index)
                {
                    break;
                }
                // Builds the header as it would look if the message ended with this attribute. It
                // is the first 20+index input bytes, with the length field set to index plus this
                // attribute's length, rounded up to a multiple of 4. Example: an attribute at
                // index 12 with a 5-byte value has attributeLength 9, so the header declares 24.
                ByteCollection headerBytes = new ByteCollection(BitAssistant.SubArray(bytes, 0, 20 + index));
                int headerMessageLength = index + attributeLength;
                while ((headerMessageLength % 4) > 0)
                {
                    headerMessageLength++;
                }
                // Cast to short because the length field is two bytes.
                byte[] headerMessageLengthBytes = BitAssistant.GetShortBytesNetwork((short)headerMessageLength);
                headerBytes.RemoveRange(2, 2);
                headerBytes.InsertRange(2, headerMessageLengthBytes);
                byte[] attributeBytes2 = BitAssistant.SubArray(attributeBytes, index, attributeLength);
                // STUNAttribute.ParseBytes receives the attribute, the transaction ID and the
                // prefix header built above.
                STUNAttribute attribute = STUNAttribute.ParseBytes(attributeBytes2, transactionIdBytes, headerBytes.ToArray());
                if (attribute != null)
                {
                    // A null result is skipped and parsing continues. SetAttribute drops any
                    // earlier attribute of the same type, so the last occurrence wins.
                    message.SetAttribute(attribute);
                }
                index += attributeLength;
                // Skips padding to the next multiple of 4. Example: index 12 plus attributeLength
                // 9 gives 21, which is padded to 24.
                while ((index % 4) > 0)
                {
                    index++;
                }
            }

            return message;
        }
    }
}
