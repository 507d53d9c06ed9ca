using System;
using System.Linq;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Provides information about an reliable data receive event.
	/// </summary>
	public class ReliableDataReceiveArgs : BaseLinkArgs
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public ReliableDataReceiveArgs()
		{
		}

		/// <summary>
		/// The channel.
		/// </summary>
		public ReliableDataChannel Channel
		{
			get;
			internal set;
		}

		/// <summary>
		/// The string data
		/// </summary>
		public string DataString
		{
			get;
			internal set;
		}

		/// <summary>
		/// The byte data.
		/// </summary>
		public byte[] DataBytes
		{
			get;
			internal set;
		}

		/// <summary>
		/// The data type.
		/// </summary>
		public ReliableDataType DataType
		{
			// A non-null DataString always means String; anything else reports Binary, even when
			// DataBytes is null.
			get
			{
				if (DataString != null)
				{
					return ReliableDataType.String;
				}
				else
				{
					return ReliableDataType.Binary;
				}
			}
		}

		/// <summary>
		/// Returns a JSON encoded string representation of the object.
		/// </summary>
		public string ToJson()
		{
			// Serialization is delegated to the shared Serializer so instance and static forms
			// produce identical JSON.
			return ToJson(this);
		}

		/// <summary>
		/// Returns a JSON encoded string representation of the object.
		/// </summary>
		public static string ToJson(ReliableDataReceiveArgs receiveArgs)
		{
			return Serializer.SerializeReliableDataReceiveArgs(receiveArgs);
		}

		/// <summary>
		/// Returns a ReliableDataReceiveArgs from a JSON encoded string.
		/// </summary>
		public static ReliableDataReceiveArgs FromJson(string receiveArgsJson)
		{
			// The result comes straight from the Serializer, including whatever it returns for
			// malformed input.
			return Serializer.DeserializeReliableDataReceiveArgs(receiveArgsJson);
		}
	}
}
