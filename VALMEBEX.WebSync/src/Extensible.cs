namespace VALMEBEX.WebSync {
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Defines an interface to add, get, and remove extensions.
	/// </summary>
	[Serializable()]
	public abstract class Extensible : Dynamic {

		#region Extended Metadata Extensions

		/// <summary>
		/// The name of the extension that defines a JSON object that establishes extended meta-data.
		/// </summary>
		public const string MetaExtensionName = "fm.meta";
		/// <summary>
		/// Indicates that the client should listen for publications for all clients connected to the server.
		/// </summary>
		public const string PublishingClientExtensionName = "fm.publishing";
		/// <summary>
		/// Indicates that the client should listen for notifications for all clients connected to the server.
		/// </summary>
		public const string NotifyingClientExtensionName = "fm.notifying";
		/// <summary>
		/// The name of the extension that specifies the server-side session timeout.
		/// </summary>
		public const string ServerTimeoutExtensionName = "fm.timeout";
		/// <summary>
		/// The name of the extension that defines the reconnection token that a server assigns to a client.
		/// </summary>
		public const string SessionIdExtensionName = "fm.sessionId";
		/// <summary>
		/// The name of the extension that allows arbitrary meta-data to be specified by a client.
		/// </summary>
		public const string TagExtensionName = "fm.tag";
		public const string NotifyClientIdExtensionName = "fm.notify";
		public const string AcknowledgementExtensionName = "fm.ack";
		public const string ServerActionsExtensionName = "fm.server";
		/// <summary>
		/// The name of the extension that indicates the client does not support binary.
		/// </summary>
		public const string DisableBinaryExtensionName = "fm.dbin";
		/// <summary>
		/// The name of the extension that specifies the last client identifier seen by the current session.
		/// </summary>
		public const string LastClientIdExtensionName = "fm.lcid";
		/// <summary>
		/// The name of the extension that specifies the last session identifier the service recognized.
		/// </summary>
		public const string LastSessionIdExtensionName = "fm.lsid";

		#endregion

		#region Properties

		/// <summary>
		/// Gets the number of extensions.
		/// </summary>
		/// <value>The extension count.</value>
		public int ExtensionCount { get { return Extensions.Count; } }

		/// <summary>
		/// Gets the extension names.
		/// </summary>
		/// <value>The extension names.</value>
		public List<string> ExtensionNames { get { return Extensions.Names; } }

		#region Extensions

		/// <summary>
		/// Never null to callers: the getter creates an empty set on first use, and the setter
		/// turns null into a new empty set.
		/// </summary>
		private Extensions _Extensions;
		public Extensions Extensions {
			get {
				if (_Extensions == null) _Extensions = new Extensions();
				return _Extensions;
			}
			set {
				if (value == null) {
					_Extensions = new Extensions();
				} else {
					_Extensions = value;
				}
			}
		}

		#endregion

		#endregion

		#region CopyExtensions

		/// <summary>
		/// Each extension is copied as raw JSON with validation off, so names and values are taken
		/// as the source holds them. A null argument throws on the first line.
		/// </summary>
		public void CopyExtensions(Extensible extensible) {
			foreach (string extensionName in extensible.ExtensionNames) {
				SetExtensionValueJson(extensionName, extensible.GetExtensionValueJson(extensionName), false);
			}
		}

		#endregion

		#region SetExtensionValueJson/GetExtensionValueJson/RemoveExtensionValue

		/// <summary>
		/// IsDirty is set only after SetValueJson returns, so a set that throws leaves the dirty
		/// flag as it was.
		/// </summary>
		public void SetExtensionValueJson(string name, string valueJson) {
			Extensions.SetValueJson(name, valueJson);
			IsDirty = true;
		}

		public void SetExtensionValueJson(string name, string valueJson, bool validate) {
			Extensions.SetValueJson(name, valueJson, validate);
			IsDirty = true;
		}

		/// <summary>
		/// Gets a value json.
		/// </summary>
		/// <param name="name">The name.</param>
		public string GetExtensionValueJson(string name) {
			return Extensions.GetValueJson(name);
		}

		#endregion

		#region MetaJson

		/// <summary>
		/// Gets or sets the meta json.
		/// </summary>
		/// <value>The meta json.</value>
		public string MetaJson {
			// Stored as the "fm.meta" extension. Unlike Tag, the setter goes through the overload
			// without a validate argument.
			get { return GetExtensionValueJson(MetaExtensionName); }
			set { SetExtensionValueJson(MetaExtensionName, value); }
		}

		#endregion

		#region Shared

		/// <summary>
		/// Gets the key.
		/// </summary>
		/// <param name="records">The records.</param>
		protected static string SharedGetKey(Record[] records) {
			// Only the first record counts. A null or empty array gives null.
			Record record = SharedGetRecord(records);
			if (record == null) return null;
			return ConvertRecordToKey(record);
		}

		/// <summary>
		/// Sets the key.
		/// </summary>
		/// <param name="key">The key.</param>
		protected static Record[] SharedSetKey(string key) {
			return SharedSetKey(key, true);
		}

		/// <summary>
		/// Sets the key.
		/// </summary>
		/// <param name="key">The key.</param>
		protected static Record[] SharedSetKey(string key, bool validate) {
			// A null key returns null without validation. An empty key fails validation with "Key
			// is null or empty" when validate is true.
			if (key == null) return null;
			Record record = ConvertKeyToRecord(key);
			string error = null;
			if (validate && !ValidateRecord(record, out error)) throw new Exception(string.Format("Invalid record. {0}", error));
			return new Record[] { record };
		}

		/// <summary>
		/// Gets the keys.
		/// </summary>
		/// <param name="records">The records.</param>
		protected static string[] SharedGetKeys(Record[] records) {
			// Null in gives null out. A null element throws when its Key is read.
			records = SharedGetRecords(records);
			if (records == null) return null;
			List<string> keys = new List<string>();
			foreach (Record record in records) {
				keys.Add(ConvertRecordToKey(record));
			}
			return keys.ToArray();
		}

		/// <summary>
		/// Sets the keys.
		/// </summary>
		/// <param name="keys">The keys.</param>
		protected static Record[] SharedSetKeys(string[] keys) {
			return SharedSetKeys(keys, true);
		}

		/// <summary>
		/// Sets the keys.
		/// </summary>
		/// <param name="keys">The keys.</param>
		protected static Record[] SharedSetKeys(string[] keys, bool validate) {
			// All or nothing: the first invalid key throws, so no partial array comes back. For
			// ["/a", ""] the second key throws. An empty array gives an empty array.
			if (keys == null) return null;
			List<Record> records = new List<Record>();
			foreach (string item in keys) {
				Record record = ConvertKeyToRecord(item);
				string error = null;
				if (validate && !ValidateRecord(record, out error)) throw new Exception(string.Format("Invalid record. {0}", error));
				records.Add(record);
			}
			return records.ToArray();
		}

		/// <summary>
		/// Gets the record.
		/// </summary>
		/// <param name="records">The records.</param>
		protected static Record SharedGetRecord(Record[] records) {
			// Later records are ignored. For {r1, r2} only r1 is returned.
			if ((records == null) || (records.Length == 0)) return null;
			return records[0];
		}

		/// <summary>
		/// Sets the record.
		/// </summary>
		/// <param name="record">The record.</param>
		protected static Record[] SharedSetRecord(Record record) {
			return SharedSetRecord(record, true);
		}

		/// <summary>
		/// Sets the record.
		/// </summary>
		/// <param name="record">The record.</param>
		protected static Record[] SharedSetRecord(Record record, bool validate) {
			// A null record is not short-cut here. With validate on it throws "Record is null.";
			// with validate off it comes back as a one-element array holding null.
			string error = null;
			if (validate && !ValidateRecord(record, out error)) throw new Exception(string.Format("Invalid record. {0}", error));
			return new Record[] { record };
		}

		/// <summary>
		/// Gets the records.
		/// </summary>
		/// <param name="records">The records.</param>
		protected static Record[] SharedGetRecords(Record[] records) { return records; }

		/// <summary>
		/// Sets the records.
		/// </summary>
		/// <param name="records">The records.</param>
		protected static Record[] SharedSetRecords(Record[] records) {
			return SharedSetRecords(records, true);
		}

		/// <summary>
		/// Sets the records.
		/// </summary>
		/// <param name="records">The records.</param>
		protected static Record[] SharedSetRecords(Record[] records, bool validate) {
			// The same array is returned, not a new one. A null array skips validation and comes
			// back as null.
			if (records != null) {
				foreach (Record record in records) {
					string error = null;
					if (validate && !ValidateRecord(record, out error)) throw new Exception(string.Format("Invalid record. {0}", error));
				}
			}
			return records;
		}

		/// <summary>
		/// Gets the channel.
		/// </summary>
		/// <param name="channels">The channels.</param>
		protected static string SharedGetChannel(string[] channels) {
			// Later channels are ignored. A null or empty array gives null.
			if ((channels == null) || (channels.Length == 0)) return null;
			return channels[0];
		}

		/// <summary>
		/// Sets the channel.
		/// </summary>
		/// <param name="channel">The channel.</param>
		protected static string[] SharedSetChannel(string channel) {
			return SharedSetChannel(channel, true);
		}

		/// <summary>
		/// Sets the channel.
		/// </summary>
		/// <param name="channel">The channel.</param>
		protected static string[] SharedSetChannel(string channel, bool validate) {
			// A null channel returns null without validation, so null never raises "Channel is
			// null." here.
			if (channel == null) return null;
			string error = null;
			if (validate && !ValidateChannel(channel, out error)) throw new Exception(string.Format("Invalid channel. {0}", error));
			return new string[] { channel };
		}

		/// <summary>
		/// Gets the channels.
		/// </summary>
		/// <param name="channels">The channels.</param>
		protected static string[] SharedGetChannels(string[] channels) { return channels; }

		/// <summary>
		/// Sets the channels.
		/// </summary>
		/// <param name="channels">The channels.</param>
		protected static string[] SharedSetChannels(string[] channels) {
			return SharedSetChannels(channels, true);
		}

		/// <summary>
		/// Sets the channels.
		/// </summary>
		/// <param name="channels">The channels.</param>
		protected static string[] SharedSetChannels(string[] channels, bool validate) {
			// The same array is returned. A null element throws "Channel is null." when validate
			// is on.
			if (channels != null) {
				foreach (string channel in channels) {
					string error = null;
					if (validate && !ValidateChannel(channel, out error)) throw new Exception(string.Format("Invalid channel. {0}", error));
				}
			}
			return channels;
		}

		/// <summary>
		/// Validates the channel.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <param name="error">The error.</param>
		public static bool ValidateChannel(string channel, out string error) {
			if (channel == null) {
				error = "Channel is null.";
				return false;
			}
			// Ordinal comparison keeps the result free of the current culture.
			if (!channel.StartsWith("/", StringComparison.Ordinal)) {
				error = "Channel must start with a forward-slash (/).";
				return false;
			}
			if (channel.IndexOf("*", StringComparison.Ordinal) >= 0) {
				error = "Channel may not contain asterisks (*).";
				return false;
			}
			// The reserved check runs last, so it only sees names that already start with "/" and
			// have no "*".
			if (MetaChannels.IsReservedChannel(channel)) {
				error = "Channel is reserved.";
				return false;
			}
			error = null;
			return true;
		}

		/// <summary>
		/// Validates the record.
		/// </summary>
		/// <param name="record">The record.</param>
		/// <param name="error">The error.</param>
		public static bool ValidateRecord(Record record, out string error) {
			if (record == null) {
				error = "Record is null.";
				return false;
			}
			// Only null and "" are rejected. A whitespace key such as " " passes.
			if (string.IsNullOrEmpty(record.Key)) {
				error = "Key is null or empty.";
				return false;
			}
			error = null;
			return true;
		}

		/// <summary>
		/// Only Key is carried over, so any other state in the record is not part of the key.
		/// </summary>
		internal static string ConvertRecordToKey(Record record) {
			return record.Key;
		}

		internal static Record ConvertKeyToRecord(string key) {
			return new Record(key);
		}

		#endregion

	}
}
