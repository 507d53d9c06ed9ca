/*
 * Checks JSON in two ways. The first is the default provider, which maps DataContract types. The
 * second is Serializer's hand-driven path: Write fills a dictionary of property name to JSON value
 * text, Read sets one field for each name and value text it is given, and the serializer builds
 * and parses the objects and arrays around them. A last test checks which texts IsValidJson
 * accepts and refuses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Xunit;

namespace VALMEBEX.Tests.Core
{
	public class CoreJsonTests
	{
		[DataContract]
		public class Point
		{
			/// <summary>
			/// DataMember names set the lower-case JSON keys.
			/// </summary>
			[DataMember(Name = "x")] public int X;
			[DataMember(Name = "label")] public string Label;
		}

		public class Item
		{
			public string Name;
			public int? Count;
			public long? Size;
			public bool? On;
			public Guid? Id;
			public string Raw;
			public string[] Tags;
		}

		/// <summary>
		/// Each entry already holds the value's JSON text, made by the matching Serialize call.
		/// </summary>
		private static void Write(Item item, Dictionary<string, string> json)
		{
			json["name"] = Serializer.SerializeString(item.Name);
			json["count"] = Serializer.SerializeInteger(item.Count);
			json["size"] = Serializer.SerializeLong(item.Size);
			json["on"] = Serializer.SerializeBoolean(item.On);
			json["id"] = Serializer.SerializeGuid(item.Id);
			json["raw"] = Serializer.SerializeRaw(item.Raw);
			json["tags"] = Serializer.SerializeStringArray(item.Tags);
		}

		/// <summary>
		/// Names not in the switch fall through and are ignored.
		/// </summary>
		private static void Read(Item item, string name, string valueJson)
		{
			switch (name)
			{
				case "name": item.Name = Serializer.DeserializeString(valueJson); break;
				case "count": item.Count = Serializer.DeserializeInteger(valueJson); break;
				case "size": item.Size = Serializer.DeserializeLong(valueJson); break;
				case "on": item.On = Serializer.DeserializeBoolean(valueJson); break;
				case "id": item.Id = Serializer.DeserializeGuid(valueJson); break;
				case "raw": item.Raw = Serializer.DeserializeRaw(valueJson); break;
				case "tags": item.Tags = Serializer.DeserializeStringArray(valueJson); break;
			}
		}

		[Fact]
		public void JsonProviderRoundTrips()
		{
			Assert.IsType<DataContractJsonProvider>(Json.Provider);
			string json = Json.Serialize(new Point { X = 7, Label = "a\"b" });
			Point point = Json.Deserialize<Point>(json);
			Assert.Equal(7, point.X);
			Assert.Equal("a\"b", point.Label);
			Assert.Equal("null", Json.Serialize<Point>(null));
		}

		[Fact]
		public void SerializerRoundTripsObjectsArraysAndScalars()
		{
			// Name covers quote, backslash, slash, newline, tab, a control character and a
			// non-ASCII letter. Raw nests objects and arrays and has a brace inside a string, so
			// the end of the raw value must be found with strings tracked. Tags has a comma inside
			// a string and a null element.
			Item item = new Item { Name = "q\"\\/\n\t\u0001é", Count = -12, Size = 1L << 40, On = false, Id = Guid.NewGuid(), Raw = "{\"a\":[1,{\"b\":\"}\"}]}", Tags = new[] { "x,y", null } };
			string json = Serializer.SerializeObject(item, Write);
			Assert.True(Serializer.IsValidJson(json));
			Item copy = Serializer.DeserializeObject(json, () => new Item(), Read);
			Assert.Equal(item.Name, copy.Name);
			Assert.Equal(item.Count, copy.Count);
			Assert.Equal(item.Size, copy.Size);
			Assert.Equal(item.On, copy.On);
			Assert.Equal(item.Id, copy.Id);
			Assert.Equal(item.Raw, copy.Raw);
			Assert.Equal(item.Tags, copy.Tags);

			// Nulls go out as null and come back as null.
			Item empty = Serializer.DeserializeObjectFast(Serializer.SerializeObjectFast(new Item(), Write), () => new Item(), Read);
			Assert.Null(empty.Name);
			Assert.Null(empty.Count);
			Assert.Null(empty.Id);
			// Raw comes back as the text "null", not as null, because the raw value text is passed
			// through as it stands.
			Assert.Equal("null", empty.Raw);
			Assert.Null(empty.Tags);

			string arrayJson = Serializer.SerializeObjectArray(new[] { item, null }, Write);
			List<Item> items = Serializer.DeserializeObjectArray(arrayJson, () => new Item(), Read);
			Assert.Equal(2, items.Count);
			Assert.Equal(item.Name, items[0].Name);
			// A null element in the array comes back as a null entry, keeping the count at 2.
			Assert.Null(items[1]);
			Assert.Single(Serializer.DeserializeObjectArrayFast(Serializer.SerializeObjectArrayFast(new[] { item }, Write), () => new Item(), Read));
			Assert.Null(Serializer.DeserializeObject<Item>("null", () => new Item(), Read));
			Assert.Null(Serializer.DeserializeObjectArrayFast<Item>(null, () => new Item(), Read));
		}

		[Fact]
		public void InvalidJsonIsRefused()
		{
			foreach (string valid in new[] { "0", "-1.5e+3", "\"\\u00e9\"", " [ ] ", "{\"a\":{\"b\":[true,false,null]}}" })
			{
				Assert.True(Serializer.IsValidJson(valid), valid);
			}
			// Refused: trailing commas, unquoted keys, single quotes, a leading zero, a bare
			// decimal point, a cut-off literal, text after the value, a raw newline in a string,
			// an unknown escape, a missing colon and mismatched brackets.
			foreach (string invalid in new[] { null, "", "{", "[1,]", "{\"a\":1,}", "{a:1}", "'a'", "01", "1.", "tru", "[1] 2", "\"a\nb\"", "\"\\x\"", "{\"a\" 1}", "[}" })
			{
				Assert.False(Serializer.IsValidJson(invalid), invalid);
			}
			// Cut-off input gives null rather than an exception.
			Assert.Null(Serializer.DeserializeObject("{\"name\":\"a\",", () => new Item(), Read));
			Assert.Null(Serializer.DeserializeObjectArray("[{}", () => new Item(), Read));
		}
	}
}
