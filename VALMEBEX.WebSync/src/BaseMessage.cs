using System;

namespace VALMEBEX.WebSync
{
	/// <summary>
	/// Represents a base message.
	/// </summary>
	[Serializable]
	public abstract class BaseMessage : Extensible
	{
		#region Members

		private bool _Successful;
		private string _Error;
		private DateTime? _Timestamp;
		/// <summary>
		/// At most one of these is set by a setter; the other is derived lazily and cached by the
		/// getters.
		/// </summary>
		internal string _DataJson;
		internal byte[] _DataBytes;

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of BaseMessage.
		/// </summary>
		public BaseMessage()
		{
			// JSON validation is on by default; turning it off lets DataJson accept any string.
			this.Validate = true;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets whether to valid the json or not.
		/// </summary>
		public bool Validate { get; set; }

		/// <summary>
		/// Gets or sets whether the message was processed successfully.
		/// </summary>
		public bool Successful
		{
			get
			{
				return _Successful;
			}

			set
			{
				_Successful = value;
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets an error describing any issues processing the message.
		/// This property should only be provided when a request message is not
		/// successful. It is up to the server and client to agree on error codes
		/// to pass back to the caller.
		/// </summary>
		public string Error
		{
			get
			{
				return _Error;
			}

			set
			{
				_Error = value;
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets the date stamp of the message.
		/// </summary>
		public DateTime? Timestamp
		{
			get
			{
				return _Timestamp;
			}

			set
			{
				_Timestamp = value;
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets JSON data for the intended recipient.
		/// Setting DataJson to null, will also set DataBytes to null.
		/// </summary>
		public string DataJson
		{
			get
			{
				string dataJson = _DataJson;
				byte[] binary = _DataBytes;
				if (dataJson != null)
				{
					return dataJson;
				}
				else if (binary != null)
				{
					// Binary data is exposed as a JSON string holding its Base64 text. The result
					// is cached, so later reads return the same string.
					dataJson = VALMEBEX.Serializer.SerializeString(Crypto.Base64Encode(binary));
					_DataJson = dataJson;
					return dataJson;
				}
				
				return null;				
			}

			set
			{
				// Validation runs before any state changes, so invalid JSON leaves both the old
				// JSON and the old bytes in place.
				if (Validate && value != null && !VALMEBEX.Serializer.IsValidJson(value))
				{
					throw new Exception("The value is not valid JSON.");
				}
				_DataJson = value;
				// Clearing the bytes keeps the two forms consistent; the bytes are re-derived from
				// the JSON on demand.
				_DataBytes = null;
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets binary data for the intended recipient.
		/// Setting DataBytes to null, will also set DataJson to null.
		/// </summary>
		public byte[] DataBytes
		{
			get
			{
				byte[] binary = _DataBytes;
				string dataJson = _DataJson;
				if (binary != null)
				{
					return binary;
				}
				else if (dataJson != null)
				{
					// JSON that is not a Base64 string yields null here, and so does undecodable
					// text. Null is then cached in _DataBytes, which is harmless because _DataJson
					// stays set.
					if (!Crypto.TryBase64Decode(VALMEBEX.Serializer.DeserializeString(dataJson), out binary))
					{
						binary = null;
					}
					_DataBytes = binary;
					return binary;
				}
				else
				{
					return null;
				}
			}

			set
			{
				_DataJson = null;
				_DataBytes = value;
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Gets whether the data is binary or not.
		/// </summary>
		public bool IsBinary
		{
			get
			{
				// This reads DataBytes and so decodes JSON data. Any JSON that holds a valid
				// Base64 string counts as binary.
				return this.DataBytes != null;
			}
		}

		#endregion
	}
}
