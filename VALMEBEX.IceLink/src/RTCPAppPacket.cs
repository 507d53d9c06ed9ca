namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Application-defined packet.
	/// </summary>
	public class RTCPAppPacket : RTCPPacket
	{
		byte[] _Data;
		byte[] _Name = new byte[4];

		internal RTCPAppPacket()
		{
			// Zeroes the four name bytes so a new packet always has a four-byte Name for
			// Serialize.
			InitializeName();
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="synchronizationSource">The synchronization source.</param>
		public RTCPAppPacket(long synchronizationSource)
		{
			InitializeName();
			SynchronizationSource = synchronizationSource;
		}

		/// <summary>
		/// Get or set the sub type.
		/// </summary>
		public byte SubType
		{
			get;
			set;
		}

		/// <summary>
		/// Get or set the synchronization source.
		/// </summary>
		public long SynchronizationSource
		{
			get;
			set;
		}

		/// <summary>
		/// Get or set the name.
		/// </summary>
		/// <exception cref="System.Exception">
		/// Name must be four bytes interpreted as a sequence of four ASCII characters.
		/// </exception>
		public byte[] Name
		{
			get
			{
				return _Name;
			}
			set
			{
				// Null or any length but four is refused, keeping the name field exactly four
				// bytes on the wire.
				if (value == null || value.Length != 4)
				{
					throw new System.Exception("Name must be four bytes interpreted as a sequence of four ASCII characters.");
				}
				_Name = value;
			}
		}

		private void InitializeName()
		{
			for (int index = 0; index < _Name.Length; index++)
			{
				_Name[index] = 0;
			}
		}

		/// <summary>
		/// Get or set the data.
		/// </summary>
		/// <remarks>
		/// Data must be a multiple of four bytes.
		/// </remarks>
		public byte[] Data
		{
			get
			{
				return _Data;
			}
			set
			{
				// Null is allowed and means no data; otherwise the length must be a multiple of
				// four, such as 0, 4 or 8.
				if (value != null && (value.Length % 4) != 0)
				{
					throw new System.Exception("Data must be a multiple of four bytes.");
				}
				_Data = value;
			}
		}

		/// <summary>
		/// Deserialize.
		/// </summary>
		protected internal override void Deserialize()
		{
			// In application packets the first header byte is the subtype.
			SubType = base.FirstByte;
			// Layout: SSRC at bytes 0-3, name at 4-7, data from byte 8; a payload shorter than
			// eight bytes leaves these fields unfilled.
			SynchronizationSource = BitAssistant.ToLongFromIntegerNetwork(base.Payload, 0);
			Name = BitAssistant.SubArray(base.Payload, 4, 4);
			// With exactly eight bytes Data is not set; trailing bytes go through the Data setter,
			// so a length not a multiple of four throws.
			if (base.Payload.Length > 8)
			{
				Data = BitAssistant.SubArray(base.Payload, 8, base.Payload.Length - 8);
			}
		}

		/// <summary>
		/// Serialize.
		/// </summary>
		protected internal override void Serialize()
		{
			base.FirstByte = SubType;
			ByteCollection bytes = new ByteCollection();
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(SynchronizationSource));
			bytes.AddRange(Name);
			// Null Data writes nothing, giving an eight-byte payload of SSRC and name only.
			if (Data != null)
			{
				bytes.AddRange(Data);
			}
			base.Payload = bytes.ToArray();
		}
	}
}
