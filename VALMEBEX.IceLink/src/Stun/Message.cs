using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// Abstract STUN message.
	/// </summary>
	public abstract class Message
	{
		/// <summary>
		/// Fixed STUN header size: 2 bytes of type, 2 of payload length, 4 of magic cookie and 12
		/// of transaction ID (2 + 2 + 4 + 12 = 20).
		/// </summary>
		private const int HeaderSize = 20;

		/// <summary>
		/// Gets the message method.
		/// </summary>
		/// <value>The message method.</value>
		public abstract int Method { get; }

		/// <summary>
		/// Gets the message type.
		/// </summary>
		/// <value>The message type.</value>
		public MessageType MessageType { get; private set; }

		/// <summary>
		/// Gets the magic cookie bytes.
		/// </summary>
		/// <value>The magic cookie bytes.</value>
		public static byte[] MagicCookieBytes { get; private set; }

		/// <summary>
		/// Gets the magic cookie value, which is 0x2112A442.
		/// </summary>
		/// <value>The magic cookie value, which is 0x2112A442.</value>
		public static long MagicCookieValue
		{
			// Written as a 32-bit value by WriteTo and compared against by ReadFrom. A message
			// whose cookie differs is never parsed.
			get { return 0x2112A442; }
		}

		/// <summary>
		/// Gets the binding method value, which is 1.
		/// </summary>
		/// <value>The binding method value, which is 1.</value>
		public static int BindingMethod { get { return 0x0001; } }

		/// <summary>
		/// Gets the allocate method value, which is 3.
		/// </summary>
		/// <value>The allocate method value, which is 3.</value>
		public static int AllocateMethod { get { return 0x0003; } }

		/// <summary>
		/// Gets the refresh method value, which is 4.
		/// </summary>
		/// <value>The refresh method value, which is 4.</value>
		public static int RefreshMethod { get { return 0x0004; } }

		/// <summary>
		/// Gets the send method value, which is 6.
		/// </summary>
		/// <value>The send method value, which is 6.</value>
		public static int SendMethod { get { return 0x0006; } }

		/// <summary>
		/// Gets the data method value, which is 7.
		/// </summary>
		/// <value>The data method value, which is 7.</value>
		public static int DataMethod { get { return 0x0007; } }

		/// <summary>
		/// Gets the create permission method value, which is 8.
		/// </summary>
		/// <value>The create permission method value, which is 8.</value>
		public static int CreatePermissionMethod { get { return 0x0008; } }

		/// <summary>
		/// Gets the channel bind method value, which is 9.
		/// </summary>
		/// <value>The channel bind method value, which is 9.</value>
		public static int ChannelBindMethod { get { return 0x0009; } }

		/// <summary>
		/// Gets the connect method value, which is 10.
		/// </summary>
		/// <value>The connect method value, which is 10.</value>
		public static int ConnectMethod { get { return 0x000A; } }

		/// <summary>
		/// Gets the connection bind method value, which is 11.
		/// </summary>
		/// <value>The connection bind method value, which is 11.</value>
		public static int ConnectionBindMethod { get { return 0x000B; } }

		/// <summary>
		/// Gets the connection attempt method value, which is 12.
		/// </summary>
		/// <value>The connection attempt method value, which is 12.</value>
		public static int ConnectionAttemptMethod { get { return 0x000C; } }

		/// <summary>
		/// Creates a STUN message.
		/// </summary>
		/// <param name="method">The method value.</param>
		/// <param name="messageType">The message type.</param>
		/// <param name="transactionId">An ID, used to match requests to responses.</param>
		/// <returns>The new STUN message.</returns>
		public static Message CreateMessage(int method, MessageType messageType, DataBuffer transactionId)
		{
			// Maps a method and class pair to a concrete message type. Requests and indications
			// take no transaction ID here, so ReadFrom must overwrite it afterwards.
			if (method == Message.BindingMethod)
			{
				if (messageType == MessageType.Request)
				{
					return new BindingRequest();
				}
				else if (messageType == MessageType.Indication)
				{
					return new BindingIndication();
				}
				else if (messageType == MessageType.SuccessResponse)
				{
					return new BindingResponse(transactionId, true);
				}
				else if (messageType == MessageType.ErrorResponse)
				{
					return new BindingResponse(transactionId, false);
				}
			}
			else if (method == Message.AllocateMethod)
			{
				if (messageType == MessageType.Request)
				{
					return new Turn.AllocateRequest();
				}
				else if (messageType == MessageType.SuccessResponse)
				{
					return new Turn.AllocateResponse(transactionId, true);
				}
				else if (messageType == MessageType.ErrorResponse)
				{
					return new Turn.AllocateResponse(transactionId, false);
				}
			}
			else if (method == Message.RefreshMethod)
			{
				if (messageType == MessageType.Request)
				{
					return new Turn.RefreshRequest();
				}
				else if (messageType == MessageType.SuccessResponse)
				{
					return new Turn.RefreshResponse(transactionId, true);
				}
				else if (messageType == MessageType.ErrorResponse)
				{
					return new Turn.RefreshResponse(transactionId, false);
				}
			}
			else if (method == Message.SendMethod)
			{
				if (messageType == MessageType.Indication)
				{
					return new Turn.SendIndication();
				}
			}
			else if (method == Message.DataMethod)
			{
				if (messageType == MessageType.Indication)
				{
					return new Turn.DataIndication();
				}
			}
			else if (method == Message.CreatePermissionMethod)
			{
				if (messageType == MessageType.Request)
				{
					return new Turn.CreatePermissionRequest();
				}
				else if (messageType == MessageType.SuccessResponse)
				{
					return new Turn.CreatePermissionResponse(transactionId, true);
				}
				else if (messageType == MessageType.ErrorResponse)
				{
					return new Turn.CreatePermissionResponse(transactionId, false);
				}
			}
			else if (method == Message.ChannelBindMethod)
			{
				if (messageType == MessageType.Request)
				{
					return new Turn.ChannelBindRequest();
				}
				else if (messageType == MessageType.SuccessResponse)
				{
					return new Turn.ChannelBindResponse(transactionId, true);
				}
				else if (messageType == MessageType.ErrorResponse)
				{
					return new Turn.ChannelBindResponse(transactionId, false);
				}
			}
			else if (method == Message.ConnectMethod)
			{
				if (messageType == MessageType.Request)
				{
					return new Turn.ConnectRequest();
				}
				else if (messageType == MessageType.SuccessResponse)
				{
					return new Turn.ConnectResponse(transactionId, true);
				}
				else if (messageType == MessageType.ErrorResponse)
				{
					return new Turn.ConnectResponse(transactionId, false);
				}
			}
			else if (method == Message.ConnectionBindMethod)
			{
				if (messageType == MessageType.Request)
				{
					return new Turn.ConnectionBindRequest();
				}
				else if (messageType == MessageType.SuccessResponse)
				{
					return new Turn.ConnectionBindResponse(transactionId, true);
				}
				else if (messageType == MessageType.ErrorResponse)
				{
					return new Turn.ConnectionBindResponse(transactionId, false);
				}
			}
			else if (method == Message.ConnectionAttemptMethod)
			{
				if (messageType == MessageType.Indication)
				{
					return new Turn.ConnectionAttemptIndication();
				}
			}
			// Reached for any method or class pair not listed above, including Send or Data with a
			// request class. ReadFrom turns this null into "no message".
			return null;
		}

		/// <summary>
		/// Gets the transaction ID, which is used to match requests to responses.
		/// </summary>
		/// <value>An ID, which is used to match requests to responses.</value>
		public DataBuffer TransactionId { get; private set; }

		/// <summary>
		/// Holds at most one attribute per type value (see SetAttribute). Order is insertion order,
		/// which is also the order WriteTo emits them in.
		/// </summary>
		private List<Attribute> AttributeList
		{
			get; set;
		}

		/// <summary>
		/// Gets the attributes.
		/// </summary>
		/// <value>The attributes.</value>
		public Attribute[] Attributes
		{
			// Returns a copy, so changing the array does not add, remove or reorder the message's
			// attributes.
			get { return AttributeList.ToArray(); }
		}

		#region Attributes

		/// <summary>
		/// Gets the alternate server.
		/// </summary>
		/// <returns>The alternate server.</returns>
		public AlternateServerAttribute GetAlternateServer()
		{
			return (AlternateServerAttribute) GetAttribute(Attribute.AlternateServerType);
		}

		/// <summary>
		/// Sets the alternate server.
		/// </summary>
		/// <param name="attribute">The alternate server.</param>
		public void SetAlternateServer(AlternateServerAttribute attribute)
		{
			SetAttribute(attribute);
		}
		
		/// <summary>
		/// Gets the transaction transmit counter.
		/// </summary>
		/// <returns>The transaction transmit counter.</returns>
		public TransactionTransmitCounterAttribute GetTransactionTransmitCounter()
		{
			return (TransactionTransmitCounterAttribute) GetAttribute(Attribute.TransactionTransmitCounterType);
		}

		/// <summary>
		/// Sets the transaction transmit counter.
		/// </summary>
		/// <param name="attribute">The transaction transmit counter.</param>
		public void SetTransactionTransmitCounter(TransactionTransmitCounterAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the error code.
		/// </summary>
		/// <returns>The error code.</returns>
		public ErrorCodeAttribute GetErrorCode()
		{
			return (ErrorCodeAttribute) GetAttribute(Attribute.ErrorCodeType);
		}

		/// <summary>
		/// Sets the error code.
		/// </summary>
		/// <param name="attribute">The error code.</param>
		public void SetErrorCode(ErrorCodeAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the fingerprint.
		/// </summary>
		/// <returns>The fingerprint.</returns>
		public FingerprintAttribute GetFingerprint()
		{
			return (FingerprintAttribute)GetAttribute(Attribute.FingerprintType);
		}

		/// <summary>
		/// Sets the fingerprint.
		/// </summary>
		/// <param name="attribute">The fingerprint.</param>
		public void SetFingerprint(FingerprintAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the mapped address.
		/// </summary>
		/// <returns>The mapped address.</returns>
		public MappedAddressAttribute GetMappedAddress()
		{
			return (MappedAddressAttribute)GetAttribute(Attribute.MappedAddressType);
		}

		/// <summary>
		/// Sets the mapped address.
		/// </summary>
		/// <param name="attribute">The mapped address.</param>
		public void SetMappedAddress(MappedAddressAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the message integrity.
		/// </summary>
		/// <returns>The message integrity.</returns>
		public MessageIntegrityAttribute GetMessageIntegrity()
		{
			return (MessageIntegrityAttribute)GetAttribute(Attribute.MessageIntegrityType);
		}

		/// <summary>
		/// Sets the message integrity.
		/// </summary>
		/// <param name="attribute">The message integrity.</param>
		public void SetMessageIntegrity(MessageIntegrityAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the nonce.
		/// </summary>
		/// <returns>The nonce.</returns>
		public NonceAttribute GetNonce()
		{
			return (NonceAttribute) GetAttribute(Attribute.NonceType);
		}

		/// <summary>
		/// Sets the nonce.
		/// </summary>
		/// <param name="attribute">The nonce.</param>
		public void SetNonce(NonceAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the realm.
		/// </summary>
		/// <returns>The realm.</returns>
		public RealmAttribute GetRealm()
		{
			return (RealmAttribute) GetAttribute(Attribute.RealmType);
		}

		/// <summary>
		/// Sets the realm.
		/// </summary>
		/// <param name="attribute">The realm.</param>
		public void SetRealm(RealmAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the software.
		/// </summary>
		/// <returns>The software.</returns>
		public SoftwareAttribute GetSoftware()
		{
			return (SoftwareAttribute) GetAttribute(Attribute.SoftwareType);
		}

		/// <summary>
		/// Sets the software.
		/// </summary>
		/// <param name="attribute">The software.</param>
		public void SetSoftware(SoftwareAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the unknown attributes.
		/// </summary>
		/// <returns>The unknown attributes.</returns>
		public UnknownAttributesAttribute GetUnknownAttributes()
		{
			return (UnknownAttributesAttribute) GetAttribute(Attribute.UnknownAttributesType);
		}

		/// <summary>
		/// Sets the unknown attributes.
		/// </summary>
		/// <param name="attribute">The unknown attributes.</param>
		public void SetUnknownAttributes(UnknownAttributesAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the username.
		/// </summary>
		/// <returns>The username.</returns>
		public UsernameAttribute GetUsername()
		{
			return (UsernameAttribute) GetAttribute(Attribute.UsernameType);
		}

		/// <summary>
		/// Sets the username.
		/// </summary>
		/// <param name="attribute">The username.</param>
		public void SetUsername(UsernameAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the XOR mapped address.
		/// </summary>
		/// <returns>The XOR mapped address.</returns>
		public XorMappedAddressAttribute GetXorMappedAddress()
		{
			return (XorMappedAddressAttribute) GetAttribute(Attribute.XorMappedAddressType);
		}

		/// <summary>
		/// Sets the XOR mapped address.
		/// </summary>
		/// <param name="attribute">The XOR mapped address.</param>
		public void SetXorMappedAddress(XorMappedAddressAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the ICE controlled.
		/// </summary>
		/// <returns>The ICE controlled.</returns>
		public Ice.ControlledAttribute GetIceControlled()
		{
			return (Ice.ControlledAttribute)GetAttribute(Attribute.ControlledType);
		}

		/// <summary>
		/// Sets the ICE controlled.
		/// </summary>
		/// <param name="attribute">The ICE controlled.</param>
		public void SetIceControlled(Ice.ControlledAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the ICE controlling.
		/// </summary>
		/// <returns>The ICE controlling.</returns>
		public Ice.ControllingAttribute GetIceControlling()
		{
			return (Ice.ControllingAttribute)GetAttribute(Attribute.ControllingType);
		}

		/// <summary>
		/// Sets the ICE controlling.
		/// </summary>
		/// <param name="attribute">The ICE controlling.</param>
		public void SetIceControlling(Ice.ControllingAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the priority.
		/// </summary>
		/// <returns>The priority.</returns>
		public Ice.PriorityAttribute GetPriority()
		{
			return (Ice.PriorityAttribute)GetAttribute(Attribute.PriorityType);
		}

		/// <summary>
		/// Sets the priority.
		/// </summary>
		/// <param name="attribute">The priority.</param>
		public void SetPriority(Ice.PriorityAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the use candidate.
		/// </summary>
		/// <returns>The use candidate.</returns>
		public Ice.UseCandidateAttribute GetUseCandidate()
		{
			return (Ice.UseCandidateAttribute)GetAttribute(Attribute.UseCandidateType);
		}

		/// <summary>
		/// Sets the use candidate.
		/// </summary>
		/// <param name="attribute">The use candidate.</param>
		public void SetUseCandidate(Ice.UseCandidateAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the channel number.
		/// </summary>
		/// <returns>The channel number.</returns>
		public Turn.ChannelNumberAttribute GetChannelNumber()
		{
			return (Turn.ChannelNumberAttribute)GetAttribute(Attribute.ChannelNumberType);
		}

		/// <summary>
		/// Sets the channel number.
		/// </summary>
		/// <param name="attribute">The channel number.</param>
		public void SetChannelNumber(Turn.ChannelNumberAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the connection ID.
		/// </summary>
		/// <returns>The connection ID.</returns>
		public Turn.ConnectionIdAttribute GetConnectionId()
		{
			return (Turn.ConnectionIdAttribute)GetAttribute(Attribute.ConnectionIdType);
		}

		/// <summary>
		/// Sets the connection ID.
		/// </summary>
		/// <param name="attribute">The connection ID.</param>
		public void SetConnectionId(Turn.ConnectionIdAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the data.
		/// </summary>
		/// <returns>The data.</returns>
		public Turn.DataAttribute GetData()
		{
			return (Turn.DataAttribute)GetAttribute(Attribute.DataType);
		}

		/// <summary>
		/// Sets the data.
		/// </summary>
		/// <param name="attribute">The data.</param>
		public void SetData(Turn.DataAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the don't fragment.
		/// </summary>
		/// <returns>The don't fragment.</returns>
		public Turn.DontFragmentAttribute GetDontFragment()
		{
			return (Turn.DontFragmentAttribute)GetAttribute(Attribute.DontFragmentType);
		}

		/// <summary>
		/// Sets the don't fragment.
		/// </summary>
		/// <param name="attribute">The don't fragment.</param>
		public void SetDontFragment(Turn.DontFragmentAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the even port.
		/// </summary>
		/// <returns>The even port.</returns>
		public Turn.EvenPortAttribute GetEvenPort()
		{
			return (Turn.EvenPortAttribute)GetAttribute(Attribute.EvenPortType);
		}

		/// <summary>
		/// Sets the even port.
		/// </summary>
		/// <param name="attribute">The even port.</param>
		public void SetEvenPort(Turn.EvenPortAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the lifetime.
		/// </summary>
		/// <returns>The lifetime.</returns>
		public Turn.LifetimeAttribute GetLifetime()
		{
			return (Turn.LifetimeAttribute)GetAttribute(Attribute.LifetimeType);
		}

		/// <summary>
		/// Sets the lifetime.
		/// </summary>
		/// <param name="attribute">The lifetime.</param>
		public void SetLifetime(Turn.LifetimeAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the requested transport.
		/// </summary>
		/// <returns>The requested transport.</returns>
		public Turn.RequestedTransportAttribute GetRequestedTransport()
		{
			return (Turn.RequestedTransportAttribute)GetAttribute(Attribute.RequestedTransportType);
		}

		/// <summary>
		/// Sets the requested transport.
		/// </summary>
		/// <param name="attribute">The requested transport.</param>
		public void SetRequestedTransport(Turn.RequestedTransportAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the reservation token.
		/// </summary>
		/// <returns>The reservation token.</returns>
		public Turn.ReservationTokenAttribute GetReservationToken()
		{
			return (Turn.ReservationTokenAttribute)GetAttribute(Attribute.ReservationTokenType);
		}

		/// <summary>
		/// Sets the reservation token.
		/// </summary>
		/// <param name="attribute">The reservation token.</param>
		public void SetReservationToken(Turn.ReservationTokenAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the XOR peer address.
		/// </summary>
		/// <returns>The XOR peer address.</returns>
		public Turn.XorPeerAddressAttribute GetXorPeerAddress()
		{
			return (Turn.XorPeerAddressAttribute)GetAttribute(Attribute.XorPeerAddressType);
		}

		/// <summary>
		/// Sets the XOR peer address.
		/// </summary>
		/// <param name="attribute">The XOR peer address.</param>
		public void SetXorPeerAddress(Turn.XorPeerAddressAttribute attribute)
		{
			SetAttribute(attribute);
		}

		/// <summary>
		/// Gets the XOR relayed address.
		/// </summary>
		/// <returns>The XOR relayed address.</returns>
		public Turn.XorRelayedAddressAttribute GetXorRelayedAddress()
		{
			return (Turn.XorRelayedAddressAttribute)GetAttribute(Attribute.XorRelayedAddressType);
		}

		/// <summary>
		/// Sets the XOR relayed address.
		/// </summary>
		/// <param name="attribute">The XOR relayed address.</param>
		public void SetXorRelayedAddress(Turn.XorRelayedAddressAttribute attribute)
		{
			SetAttribute(attribute);
		}


		/// <summary>
		/// Gets the requested address family.
		/// </summary>
		/// <returns>The requested address family.</returns>
		public Turn.RequestedAddressFamilyAttribute GetRequestedAddressFamily()
		{
			return (Turn.RequestedAddressFamilyAttribute)GetAttribute(Attribute.RequestedAddressFamilyType);
		}

		/// <summary>
		/// Sets the requested address family.
		/// </summary>
		/// <param name="attribute">The requested address family.</param>
		public void SetRequestedAddressFamily(Turn.RequestedAddressFamilyAttribute attribute)
		{
			SetAttribute(attribute);
		}
		#endregion

		/// <summary>
		/// Splits the cookie into big-endian bytes, most significant first: 0x21, 0x12, 0xA4, 0x42.
		/// </summary>
		static Message()
		{
			Message.MagicCookieBytes = new byte[]
			{
				(byte)((Message.MagicCookieValue & 0xFF000000) >> 24),
				(byte)((Message.MagicCookieValue & 0x00FF0000) >> 16),
				(byte)((Message.MagicCookieValue & 0x0000FF00) >> 8),
				(byte)(Message.MagicCookieValue & 0x000000FF)
			};
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Message"/> class.
		/// </summary>
		/// <param name="messageType">The message type.</param>
		/// <param name="transactionId">An ID, used to match requests to responses.</param>
		protected Message(MessageType messageType, DataBuffer transactionId)
		{
			// Rejects any ID that is not exactly 12 bytes. A null ID fails here with a null
			// dereference rather than this exception.
			if (transactionId.Length != 12)
			{
				throw new Exception("transactionId must be exactly 12 bytes.");
			}
			MessageType = messageType;
			TransactionId = transactionId;
			AttributeList = new List<Attribute>();
		}

		/// <summary>
		/// Generate a unique transaction ID.
		/// </summary>
		/// <returns>The new ID.</returns>
		protected static DataBuffer GenerateTransactionId()
		{
			// Takes the first 12 of the 16 GUID bytes, to fit the 12-byte transaction ID rule
			// enforced by the constructor.
			return DataBuffer.Wrap(System.Guid.NewGuid().ToByteArray(), 0, 12);
		}

		/// <summary>
		/// Linear scan that returns the first match, or null when the type is absent. Callers cast
		/// the result, so each type value must map to a single attribute class.
		/// </summary>
		private Attribute GetAttribute(int typeValue)
		{
			foreach (var attribute in AttributeList)
			{
				if (attribute.TypeValue == typeValue)
				{
					return attribute;
				}
			}
			return null;
		}

		/// <summary>
		/// Replaces rather than adds. Every existing attribute of the same type is removed, and the
		/// new one is appended at the end, so replacing an attribute also moves it to the last
		/// position.
		/// </summary>
		private void SetAttribute(Attribute attribute)
		{
			for (int ii = 0; ii < AttributeList.Count; ii++)
			{
				var curAttribute = AttributeList[ii];
				if (curAttribute.TypeValue == attribute.TypeValue)
				{
					AttributeList.RemoveAt(ii);
					// Steps back after RemoveAt so the element that shifted into this slot is
					// still checked.
					ii--;
				}
			}
			AttributeList.Add(attribute);
		}

		/// <summary>
		/// Get the payload length in bytes.
		/// </summary>
		/// <returns>The payload length.</returns>
		public int GetPayloadLength()
		{
			// Sum of each attribute's full length. An empty message has a payload of 0 and a total
			// length of 20.
			int payloadLength = 0;
			foreach (var attribute in AttributeList)
			{
				payloadLength += attribute.GetLength();
			}
			return payloadLength;
		}

		/// <summary>
		/// Get the message length in bytes.
		/// </summary>
		/// <returns>The message length.</returns>
		public int GetLength()
		{
			// For example, a single attribute of length 8 gives a message of 20 + 8 = 28 bytes.
			return HeaderSize + GetPayloadLength();
		}

		/// <summary>
		/// Write message to buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		public void WriteTo(DataBuffer buffer)
		{
			WriteTo(buffer, 0);
		}

		/// <summary>
		/// Write message to buffer at specified offset.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		public void WriteTo(DataBuffer buffer, int offset)
		{
			// Remembers where this message starts, so integrity and fingerprint can be computed
			// over the bytes written from here on.
			int curOffset = offset;

			// write message type bits
			if (MessageType == MessageType.Request ||
				MessageType == MessageType.Indication) //00
			{
				// First type byte carries the class high bit: 0 for request and indication, 1 for
				// both response kinds.
				buffer.Write8((byte)0, offset, out offset);
			}
			else //01
			{
				buffer.Write8((byte)1, offset, out offset);
			}

			// write message type and method bits
			if (MessageType == MessageType.Request ||
				MessageType == MessageType.SuccessResponse)
			{
				// Second byte holds the method plus the class low bit (0x10). Examples: Allocate
				// request gives 0x00 0x03, Allocate success gives 0x01 0x03, Allocate error gives
				// 0x01 0x13, and Send indication gives 0x00 0x16. Only methods up to 0x0F
				// round-trip, because ReadFrom masks with 0x0F.
				buffer.Write8((byte)Method, offset, out offset);
			}
			else
			{
				buffer.Write8((byte)(Method | 0x10), offset, out offset);
			}

			// write message payload length
			buffer.Write16((UInt16)GetPayloadLength(), offset, out offset);
			
			// write magic cookie
			buffer.Write32(Message.MagicCookieValue, offset, out offset);

			// write transaction id
			buffer.Write(TransactionId, offset, out offset);

			// Message-integrity and fingerprint are held back from the loop and written last, in
			// that order, because each one covers every byte before it.
			var messageIntegrity = GetMessageIntegrity();
			var fingerprint = GetFingerprint();
			foreach (var attribute in AttributeList)
			{
				if (attribute != messageIntegrity && attribute != fingerprint)
				{
					attribute.WriteTo(buffer, offset, out offset);
				}
			}

			if (messageIntegrity != null)
			{
				// The integrity value is computed from the header and attributes already written,
				// so it must be set after the loop and before writing.
				messageIntegrity.MessageBuffer = buffer.Subset(curOffset, offset - curOffset);
				messageIntegrity.WriteTo(buffer, offset, out offset);
			}

			if (fingerprint != null)
			{
				// Set after message-integrity is written, so the fingerprint also covers the
				// integrity attribute.
				fingerprint.MessageBuffer = buffer.Subset(curOffset, offset - curOffset);
				fingerprint.WriteTo(buffer, offset, out offset);
			}
		}

		/// <summary>
		/// Write message to buffer at specified offset, returning new offset.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		/// <param name="offsetPlus">The new buffer offset.</param>
		public void WriteTo(DataBuffer buffer, int offset, out int offsetPlus)
		{
			// Computed from GetLength before writing. This relies on WriteTo emitting exactly
			// GetLength() bytes.
			offsetPlus = (offset + GetLength());
			WriteTo(buffer, offset);
		}

		/// <summary>
		/// Read message from buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns>The message.</returns>
		public static Message ReadFrom(DataBuffer buffer)
		{
			return Message.ReadFrom(buffer, 0);
		}

		/// <summary>
		/// Read message from buffer at specified offset.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		/// <returns>The message.</returns>
		public static Message ReadFrom(DataBuffer buffer, int offset)
		{
			int length = 0;
			return Message.ReadFrom(buffer, offset, out length);
		}

		/// <summary>
		/// Read message from buffer at specified offset, and return message length.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		/// <param name="length">The message length.</param>
		/// <returns>The message.</returns>
		public static Message ReadFrom(DataBuffer buffer, int offset, out int length)
		{
			// check for null buffer or incomplete message header
			if (buffer == null || offset < 0 || buffer.Length - offset < Message.HeaderSize || buffer.Read8(offset) > 1)
			{
				length = 0;
				return null;//There is no STUN message to be read
			}

			int startOffset = offset;

			//read the high message class bit
			int highClassBit = (buffer.Read8(offset, out offset) & 0x01);

			//read method bits
			var method = buffer.Read8(offset) & 0x0F;

			//read the low message class bit
			var lowClassBit = buffer.Read8(offset, out offset) & 0x10;

			//read message class
			MessageType messageType = MessageType.Request;
			// Class decoding: 0/0x00 is Request, 1/0x00 is SuccessResponse, 1/0x10 is
			// ErrorResponse, and 0/0x10 is Indication.
			if (highClassBit == 0x01 && lowClassBit == 0x00)
			{
				messageType = MessageType.SuccessResponse;
			}
			else if (highClassBit == 0x01 && lowClassBit == 0x10)
			{
				messageType = MessageType.ErrorResponse;
			}
			else if (highClassBit == 0x00 && lowClassBit == 0x10)
			{
				messageType = MessageType.Indication;
			}

			//read length of the message
			int messageLength = buffer.Read16(offset, out offset);
			// Total length is the header plus the declared payload, for example 20 + 36 = 56. The
			// output length is already set when the truncation check below returns null.
			length = Message.HeaderSize + messageLength;
			//verify length
			if (length > buffer.Length - startOffset)
			{
				return null;
			}

			//verify magic cookie
			if (buffer.Read32(offset, out offset) != Message.MagicCookieValue)
			{
				return null;
			}

			//read transaction ID
			var transactionId = buffer.Subset(offset, 12);
			// Subset does not advance the offset, so it is moved past the 12-byte ID here by hand.
			offset += 12;

			//create STUN message
			var message = Message.CreateMessage(method, messageType, transactionId);
			if (message == null)
			{
				return null;
			}
			// Overwrites the freshly generated ID that request and indication constructors create,
			// so responses can be matched to the wire ID.
			message.TransactionId = transactionId;

			//add attributes
			while (true)
			{
				// Stops once the declared message length is consumed. Any bytes after the message
				// in the buffer are left alone.
				if (offset - startOffset >= length)
				{
					break;//We parsed all 
				}
				else
				{
					int nextLength = Attribute.NextLength(buffer, offset);
					if (nextLength == -1)
					{
						break;//the next element in a buffer is not an attribute
					}
				}

				// Each attribute gets the message bytes from the start up to its own position,
				// which integrity and fingerprint checks need. A null result is skipped, but the
				// offset has still advanced. A repeated type keeps the last occurrence.
				var attribute = Attribute.ReadFrom(buffer, offset, out offset, transactionId, buffer.Subset(startOffset, offset - startOffset));
				if (attribute != null)
				{
					message.SetAttribute(attribute);
				}
			}

			return message;
		}
	}
}
