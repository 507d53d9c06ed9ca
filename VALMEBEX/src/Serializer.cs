using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VALMEBEX
{
	/// <summary>
	/// Reads and writes the JSON of the typed serializers: scalars, raw values, string arrays, and
	/// objects or object arrays built through callbacks. A null value is written as null, and null
	/// or "null" reads back as null.
	/// </summary>
	public static class Serializer
	{
		#region Scalars

		/// <summary>
		/// Quotes the value and escapes quotes, backslashes and control characters.
		/// </summary>
		public static string SerializeString(string value)
		{
			if (value == null)
			{
				return "null";
			}
			StringBuilder builder = new StringBuilder(value.Length + 2);
			builder.Append('"');
			foreach (char c in value)
			{
				switch (c)
				{
					case '"':
						builder.Append("\\\"");
						break;
					case '\\':
						builder.Append("\\\\");
						break;
					case '\b':
						builder.Append("\\b");
						break;
					case '\f':
						builder.Append("\\f");
						break;
					case '\n':
						builder.Append("\\n");
						break;
					case '\r':
						builder.Append("\\r");
						break;
					case '\t':
						builder.Append("\\t");
						break;
					default:
						if (c < ' ')
						{
							builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						}
						else
						{
							builder.Append(c);
						}
						break;
				}
			}
			builder.Append('"');
			return builder.ToString();
		}

		/// <summary>
		/// Removes the quotes and escapes; a value that is not quoted is returned as its text.
		/// </summary>
		public static string DeserializeString(string valueJson)
		{
			string text = Trim(valueJson);
			if (text == null)
			{
				return null;
			}
			if (text.Length < 2 || !((text[0] == '"' || text[0] == '\'') && text[text.Length - 1] == text[0]))
			{
				return text;
			}
			StringBuilder builder = new StringBuilder(text.Length);
			for (int i = 1; i < text.Length - 1; i++)
			{
				char c = text[i];
				if (c != '\\' || i + 1 >= text.Length - 1)
				{
					builder.Append(c);
					continue;
				}
				c = text[++i];
				switch (c)
				{
					case 'b':
						builder.Append('\b');
						break;
					case 'f':
						builder.Append('\f');
						break;
					case 'n':
						builder.Append('\n');
						break;
					case 'r':
						builder.Append('\r');
						break;
					case 't':
						builder.Append('\t');
						break;
					case 'u':
						int code;
						if (i + 4 < text.Length - 1 && int.TryParse(text.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
						{
							builder.Append((char)code);
							i += 4;
						}
						else
						{
							builder.Append(c);
						}
						break;
					default:
						// \" \\ \/ and \' stand for the character itself.
						builder.Append(c);
						break;
				}
			}
			return builder.ToString();
		}

		public static string SerializeInteger(int? value)
		{
			return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "null";
		}

		public static int? DeserializeInteger(string valueJson)
		{
			long? value = DeserializeLong(valueJson);
			if (value.HasValue && value.Value >= int.MinValue && value.Value <= int.MaxValue)
			{
				return (int)value.Value;
			}
			return null;
		}

		public static string SerializeLong(long? value)
		{
			return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "null";
		}

		public static long? DeserializeLong(string valueJson)
		{
			long value;
			string text = Trim(valueJson);
			if (text != null && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
			{
				return value;
			}
			return null;
		}

		public static string SerializeBoolean(bool? value)
		{
			return value.HasValue ? (value.Value ? "true" : "false") : "null";
		}

		public static bool? DeserializeBoolean(string valueJson)
		{
			switch (Trim(valueJson))
			{
				case "true":
					return true;
				case "false":
					return false;
				default:
					return null;
			}
		}

		public static string SerializeGuid(Guid? value)
		{
			return value.HasValue ? SerializeString(value.Value.ToString()) : "null";
		}

		public static Guid? DeserializeGuid(string valueJson)
		{
			Guid value;
			string text = DeserializeString(valueJson);
			if (text != null && Guid.TryParse(text, out value))
			{
				return value;
			}
			return null;
		}

		/// <summary>
		/// The value is already JSON and is written as it stands.
		/// </summary>
		public static string SerializeRaw(string valueJson)
		{
			return valueJson ?? "null";
		}

		/// <summary>
		/// The value's JSON is kept as it stands, without its surrounding white space.
		/// </summary>
		public static string DeserializeRaw(string valueJson)
		{
			return valueJson == null ? null : valueJson.Trim();
		}

		public static string SerializeStringArray(string[] values)
		{
			if (values == null)
			{
				return "null";
			}
			string[] items = new string[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				items[i] = SerializeString(values[i]);
			}
			return "[" + string.Join(",", items) + "]";
		}

		public static string[] DeserializeStringArray(string valuesJson)
		{
			List<string> items = SplitArray(valuesJson);
			if (items == null)
			{
				return null;
			}
			string[] values = new string[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				values[i] = DeserializeString(items[i]);
			}
			return values;
		}

		#endregion

		#region Objects

		/// <summary>
		/// The callback fills a dictionary of property names and their JSON values, written in the
		/// order they were added.
		/// </summary>
		public static string SerializeObject<T>(T source, SerializeCallback<T> callback)
		{
			if (source == null)
			{
				return "null";
			}
			Dictionary<string, string> jsonObject = new Dictionary<string, string>();
			callback(source, jsonObject);
			StringBuilder builder = new StringBuilder("{");
			foreach (KeyValuePair<string, string> property in jsonObject)
			{
				if (builder.Length > 1)
				{
					builder.Append(',');
				}
				builder.Append(SerializeString(property.Key)).Append(':').Append(property.Value ?? "null");
			}
			return builder.Append('}').ToString();
		}

		public static string SerializeObjectFast<T>(T source, SerializeCallback<T> callback)
		{
			return SerializeObject(source, callback);
		}

		/// <summary>
		/// Checks the JSON first: invalid JSON, null, "null" or a value that is not an object gives
		/// the default (null).
		/// </summary>
		public static T DeserializeObject<T>(string json, EmptyFunction<T> creator, DeserializeCallback<T> callback)
		{
			return IsValidJson(json) ? DeserializeObjectFast(json, creator, callback) : default(T);
		}

		/// <summary>
		/// Skips the validity check: the creator's object gets one callback per property, with the
		/// property's raw value JSON.
		/// </summary>
		public static T DeserializeObjectFast<T>(string json, EmptyFunction<T> creator, DeserializeCallback<T> callback)
		{
			string text = Trim(json);
			if (text == null || text[0] != '{')
			{
				return default(T);
			}
			T target = creator();
			int index = 1;
			while (true)
			{
				index = SkipWhiteSpace(text, index);
				if (index >= text.Length || text[index] == '}')
				{
					break;
				}
				int nameEnd = SkipValue(text, index);
				string name = DeserializeString(text.Substring(index, nameEnd - index));
				index = SkipWhiteSpace(text, nameEnd);
				if (index >= text.Length || text[index] != ':')
				{
					break;
				}
				int valueEnd = SkipValue(text, index + 1);
				callback(target, name, text.Substring(index + 1, valueEnd - index - 1).Trim());
				index = SkipWhiteSpace(text, valueEnd);
				if (index >= text.Length || text[index] != ',')
				{
					break;
				}
				index++;
			}
			return target;
		}

		public static string SerializeObjectArray<T>(T[] sources, SerializeCallback<T> callback)
		{
			if (sources == null)
			{
				return "null";
			}
			string[] items = new string[sources.Length];
			for (int i = 0; i < sources.Length; i++)
			{
				items[i] = SerializeObject(sources[i], callback);
			}
			return "[" + string.Join(",", items) + "]";
		}

		public static string SerializeObjectArrayFast<T>(T[] sources, SerializeCallback<T> callback)
		{
			return SerializeObjectArray(sources, callback);
		}

		/// <summary>
		/// Checks the JSON first: invalid JSON or a value that is not an array gives null.
		/// </summary>
		public static List<T> DeserializeObjectArray<T>(string json, EmptyFunction<T> creator, DeserializeCallback<T> callback)
		{
			return IsValidJson(json) ? DeserializeObjectArrayFast(json, creator, callback) : null;
		}

		/// <summary>
		/// Skips the validity check; a null item stays in the list as the default (null).
		/// </summary>
		public static List<T> DeserializeObjectArrayFast<T>(string json, EmptyFunction<T> creator, DeserializeCallback<T> callback)
		{
			List<string> items = SplitArray(json);
			if (items == null)
			{
				return null;
			}
			List<T> values = new List<T>(items.Count);
			foreach (string item in items)
			{
				values.Add(DeserializeObjectFast(item, creator, callback));
			}
			return values;
		}

		#endregion

		#region Tokenizer

		/// <summary>
		/// Gives null for null, white space or "null".
		/// </summary>
		private static string Trim(string json)
		{
			if (json == null)
			{
				return null;
			}
			json = json.Trim();
			return (json.Length == 0 || json == "null") ? null : json;
		}

		private static int SkipWhiteSpace(string json, int index)
		{
			while (index < json.Length && char.IsWhiteSpace(json[index]))
			{
				index++;
			}
			return index;
		}

		/// <summary>
		/// Returns the index just past the value that starts at index: past its closing quote or
		/// bracket, or at the ',', ':', '}' or ']' that ends a bare value.
		/// </summary>
		private static int SkipValue(string json, int index)
		{
			int depth = 0;
			StringType stringType = StringType.None;
			for (; index < json.Length; index++)
			{
				char c = json[index];
				if (stringType != StringType.None)
				{
					if (c == '\\')
					{
						index++;
					}
					else if ((c == '"' && stringType == StringType.Double) || (c == '\'' && stringType == StringType.Single))
					{
						stringType = StringType.None;
						if (depth == 0)
						{
							return index + 1;
						}
					}
					continue;
				}
				switch (c)
				{
					case '"':
						stringType = StringType.Double;
						break;
					case '\'':
						stringType = StringType.Single;
						break;
					case '{':
					case '[':
						depth++;
						break;
					case '}':
					case ']':
						if (depth == 0)
						{
							return index;
						}
						if (--depth == 0)
						{
							return index + 1;
						}
						break;
					case ',':
					case ':':
						if (depth == 0)
						{
							return index;
						}
						break;
				}
			}
			return json.Length;
		}

		/// <summary>
		/// Splits an array into the raw JSON of its items; null where the value is not an array.
		/// </summary>
		private static List<string> SplitArray(string json)
		{
			string text = Trim(json);
			if (text == null || text[0] != '[')
			{
				return null;
			}
			List<string> items = new List<string>();
			int index = SkipWhiteSpace(text, 1);
			while (index < text.Length && text[index] != ']')
			{
				int end = SkipValue(text, index);
				items.Add(text.Substring(index, end - index).Trim());
				index = SkipWhiteSpace(text, end);
				if (index >= text.Length || text[index] != ',')
				{
					break;
				}
				index = SkipWhiteSpace(text, index + 1);
			}
			return items;
		}

		#endregion

		#region Validity

		/// <summary>
		/// True where the text is one JSON value (RFC 8259) with nothing but white space around it.
		/// The check keeps a stack of open objects and arrays instead of recursing, so deep nesting
		/// cannot overflow the call stack.
		/// </summary>
		public static bool IsValidJson(string json)
		{
			if (json == null)
			{
				return false;
			}
			Stack<JsonCheckerMode> modes = new Stack<JsonCheckerMode>();
			modes.Push(JsonCheckerMode.Done);
			bool valueExpected = true;
			bool emptyAllowed = false;
			int index = 0;
			while ((index = SkipJsonWhiteSpace(json, index)) < json.Length)
			{
				char c = json[index];
				JsonCheckerMode mode = modes.Peek();
				if (!valueExpected)
				{
					// After a value: a comma, the end of its container, or nothing at all.
					if (c == ',' && (mode == JsonCheckerMode.Object || mode == JsonCheckerMode.Array))
					{
						if (mode == JsonCheckerMode.Object)
						{
							modes.Pop();
							modes.Push(JsonCheckerMode.Key);
						}
						valueExpected = true;
					}
					else if ((c == '}' && mode == JsonCheckerMode.Object) || (c == ']' && mode == JsonCheckerMode.Array))
					{
						modes.Pop();
					}
					else
					{
						return false;
					}
					index++;
					continue;
				}
				if (emptyAllowed && ((c == '}' && mode == JsonCheckerMode.Key) || (c == ']' && mode == JsonCheckerMode.Array)))
				{
					modes.Pop();
					emptyAllowed = false;
					valueExpected = false;
					index++;
					continue;
				}
				emptyAllowed = false;
				if (mode == JsonCheckerMode.Key)
				{
					// A name and its colon; the value that follows belongs to the object.
					index = (c == '"') ? CheckString(json, index) : -1;
					if (index < 0 || (index = SkipJsonWhiteSpace(json, index)) >= json.Length || json[index] != ':')
					{
						return false;
					}
					modes.Pop();
					modes.Push(JsonCheckerMode.Object);
					index++;
					continue;
				}
				if (c == '{' || c == '[')
				{
					modes.Push(c == '{' ? JsonCheckerMode.Key : JsonCheckerMode.Array);
					emptyAllowed = true;
					index++;
					continue;
				}
				index = (c == '"') ? CheckString(json, index) : CheckLiteral(json, index);
				if (index < 0)
				{
					return false;
				}
				valueExpected = false;
			}
			return !valueExpected && modes.Count == 1;
		}

		private static int SkipJsonWhiteSpace(string json, int index)
		{
			while (index < json.Length && (json[index] == ' ' || json[index] == '\t' || json[index] == '\n' || json[index] == '\r'))
			{
				index++;
			}
			return index;
		}

		/// <summary>
		/// Returns the index past the closing quote of the string at index, or -1 where it is not
		/// a valid JSON string.
		/// </summary>
		private static int CheckString(string json, int index)
		{
			for (index++; index < json.Length; index++)
			{
				char c = json[index];
				if (c == '"')
				{
					return index + 1;
				}
				if (c < ' ')
				{
					return -1;
				}
				if (c == '\\')
				{
					if (++index >= json.Length)
					{
						return -1;
					}
					c = json[index];
					if (c == 'u')
					{
						for (int i = 0; i < 4; i++)
						{
							if (++index >= json.Length || Uri.IsHexDigit(json[index]) == false)
							{
								return -1;
							}
						}
					}
					else if ("\"\\/bfnrt".IndexOf(c) < 0)
					{
						return -1;
					}
				}
			}
			return -1;
		}

		private static readonly string[] _Literals = new string[] { "true", "false", "null" };

		/// <summary>
		/// Returns the index past the number, true, false or null at index, or -1 where there is
		/// none.
		/// </summary>
		private static int CheckLiteral(string json, int index)
		{
			foreach (string literal in _Literals)
			{
				if (string.CompareOrdinal(json, index, literal, 0, literal.Length) == 0)
				{
					return index + literal.Length;
				}
			}
			// -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?
			if (index < json.Length && json[index] == '-')
			{
				index++;
			}
			if (index < json.Length && json[index] == '0')
			{
				index++;
			}
			else if ((index = CheckDigits(json, index)) < 0)
			{
				return -1;
			}
			if (index < json.Length && json[index] == '.' && (index = CheckDigits(json, index + 1)) < 0)
			{
				return -1;
			}
			if (index < json.Length && (json[index] == 'e' || json[index] == 'E'))
			{
				index++;
				if (index < json.Length && (json[index] == '+' || json[index] == '-'))
				{
					index++;
				}
				index = CheckDigits(json, index);
			}
			return index;
		}

		/// <summary>
		/// Returns the index past one or more digits at index, or -1 where there is no digit.
		/// </summary>
		private static int CheckDigits(string json, int index)
		{
			int start = index;
			while (index < json.Length && json[index] >= '0' && json[index] <= '9')
			{
				index++;
			}
			return index > start ? index : -1;
		}

		#endregion
	}
}
