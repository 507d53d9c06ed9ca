using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Builds a STUN attribute from the values given in its creation args.
	/// </summary>
	internal delegate STUNAttribute STUNAttributeCreationDelegate(STUNAttributeCreationArgs e);
}

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A native STUN attribute: a 2-byte type, a 2-byte value length and the value, padded to a
    /// multiple of 4 bytes.
    /// </summary>
    public abstract class STUNAttribute
    {
        /// <summary>
        /// Keyed by the class name; the type bytes are looked up on write and the class on read.
        /// </summary>
        private static Dictionary<string, STUNAttributeRegistration> RegisteredAttributes = new Dictionary<string, STUNAttributeRegistration>();
        private static object RegisteredAttributesLock = new object();

        internal static byte[] BlankIPv4AddressBytes = new byte[4];
        internal static string BlankIPv4Address = "0.0.0.0";
        internal static byte[] BlankIPv6AddressBytes = new byte[16];
        internal static string BlankIPv6Address = "0:0:0:0:0:0:0:0";

        static STUNAttribute()
        {
            RegisterAttribute(typeof(STUNMappedAddressAttribute), 0x0001, (e) => STUNMappedAddressAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNUsernameAttribute), 0x0006, (e) => STUNUsernameAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNMessageIntegrityAttribute), 0x0008, (e) => STUNMessageIntegrityAttribute.FromValueBytes(e.ValueBytes, e.MessageBytes));
            RegisterAttribute(typeof(STUNErrorCodeAttribute), 0x0009, (e) => STUNErrorCodeAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNUnknownAttributesAttribute), 0x000A, (e) => STUNUnknownAttributesAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNRealmAttribute), 0x0014, (e) => STUNRealmAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNNonceAttribute), 0x0015, (e) => STUNNonceAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNXorMappedAddressAttribute), 0x0020, (e) => STUNXorMappedAddressAttribute.FromValueBytes(e.ValueBytes, e.TransactionId));
            RegisterAttribute(typeof(STUNSoftwareAttribute), 0x8022, (e) => STUNSoftwareAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNAlternateServerAttribute), 0x8023, (e) => STUNAlternateServerAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNFingerprintAttribute), 0x8028, (e) => STUNFingerprintAttribute.FromValueBytes(e.ValueBytes, e.MessageBytes));

            // ICE (RFC 5245)
            RegisterAttribute(typeof(STUNPriorityAttribute), 0x0024, (e) => STUNPriorityAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNUseCandidateAttribute), 0x0025, (e) => new STUNUseCandidateAttribute());
            RegisterAttribute(typeof(STUNIceControlledAttribute), 0x8029, (e) => STUNIceControlledAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNIceControllingAttribute), 0x802A, (e) => STUNIceControllingAttribute.FromValueBytes(e.ValueBytes));

            // TURN (RFC 5766, 6062, 6156)
            RegisterAttribute(typeof(STUNChannelNumberAttribute), 0x000C, (e) => STUNChannelNumberAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNLifetimeAttribute), 0x000D, (e) => STUNLifetimeAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNXorPeerAddressAttribute), 0x0012, (e) => STUNXorPeerAddressAttribute.FromValueBytes(e.ValueBytes, e.TransactionId));
            RegisterAttribute(typeof(STUNDataAttribute), 0x0013, (e) => STUNDataAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNXorRelayedAddressAttribute), 0x0016, (e) => STUNXorRelayedAddressAttribute.FromValueBytes(e.ValueBytes, e.TransactionId));
            RegisterAttribute(typeof(STUNRequestedAddressFamilyAttribute), 0x0017, (e) => STUNRequestedAddressFamilyAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNEvenPortAttribute), 0x0018, (e) => STUNEvenPortAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNRequestedTransportAttribute), 0x0019, (e) => STUNRequestedTransportAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNDontFragmentAttribute), 0x001A, (e) => STUNDontFragmentAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNReservationTokenAttribute), 0x0022, (e) => STUNReservationTokenAttribute.FromValueBytes(e.ValueBytes));
            RegisterAttribute(typeof(STUNConnectionIdAttribute), 0x002A, (e) => STUNConnectionIdAttribute.FromValueBytes(e.ValueBytes));
        }

        /// <summary>
        /// Registering the same type again replaces its earlier type value and delegate.
        /// </summary>
        internal static void RegisterAttribute(Type type, int typeValue, STUNAttributeCreationDelegate creationDelegate)
        {
            lock (RegisteredAttributesLock)
            {
                RegisteredAttributes[type.Name] = new STUNAttributeRegistration(BitAssistant.GetShortBytesFromIntegerNetwork(typeValue), creationDelegate);
            }
        }

        /// <summary>
        /// Gets the value bytes, without the header or padding.
        /// </summary>
        internal virtual byte[] GetValueBytes()
        {
            return new byte[0];
        }

        /// <summary>
        /// Gets the type, length, value and padding bytes of this attribute.
        /// </summary>
        public byte[] GetBytes()
        {
            STUNAttributeRegistration registration = null;
            lock (RegisteredAttributesLock)
            {
                if (!RegisteredAttributes.TryGetValue(GetType().Name, out registration))
                {
                    throw new Exception("Attribute type unknown. See STUNAttribute.RegisterAttribute to register the attribute type.");
                }
            }
            byte[] valueBytes = GetValueBytes();
            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(registration.TypeBytes);
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(valueBytes.Length));
            bytes.AddRange(valueBytes);
            // The length field holds the unpadded value length; the padding is zeros.
            while ((bytes.Count % 4) > 0)
            {
                bytes.Add(0);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Gets the value length from an attribute header, or -1 when fewer than 4 bytes are given.
        /// </summary>
        public static short GetLength(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4)
            {
                return -1;
            }
            return (short)BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
        }

        /// <summary>
        /// Parses one attribute (header and value). Unknown types give null.
        /// </summary>
        /// <param name="bytes">The attribute bytes.</param>
        /// <param name="transactionId">The transaction ID of the message.</param>
        /// <param name="messageBytes">The message bytes preceding the attribute, with the header length set to end after it.</param>
        public static STUNAttribute ParseBytes(byte[] bytes, byte[] transactionId, byte[] messageBytes)
        {
            short length = GetLength(bytes);
            if (length < 0 || bytes.Length < length + 4)
            {
                return null;
            }
            STUNAttributeCreationDelegate creationDelegate = null;
            lock (RegisteredAttributesLock)
            {
                foreach (STUNAttributeRegistration registration in RegisteredAttributes.Values)
                {
                    if (registration.TypeBytes[0] == bytes[0] && registration.TypeBytes[1] == bytes[1])
                    {
                        creationDelegate = registration.CreationDelegate;
                        break;
                    }
                }
            }
            if (creationDelegate == null)
            {
                return null;
            }
            return creationDelegate(new STUNAttributeCreationArgs(BitAssistant.SubArray(bytes, 4, length), transactionId, messageBytes));
        }

        /// <summary>
        /// XORs a 2-byte port, in place, with the first two bytes of the magic cookie.
        /// </summary>
        protected static void XorPort(byte[] portBytes, byte[] transactionId)
        {
            for (int i = 0; i < portBytes.Length; i++)
            {
                portBytes[i] = (byte)(portBytes[i] ^ STUNMessage.MagicCookie[i]);
            }
        }

        /// <summary>
        /// XORs an address, in place, with the magic cookie and (IPv6) the transaction ID.
        /// </summary>
        protected static void XorIPAddress(byte[] ipAddressBytes, byte[] transactionId)
        {
            for (int i = 0; i < ipAddressBytes.Length; i++)
            {
                if (i < 4)
                {
                    ipAddressBytes[i] = (byte)(ipAddressBytes[i] ^ STUNMessage.MagicCookie[i]);
                }
                else
                {
                    ipAddressBytes[i] = (byte)(ipAddressBytes[i] ^ transactionId[i - 4]);
                }
            }
        }
    }
}
