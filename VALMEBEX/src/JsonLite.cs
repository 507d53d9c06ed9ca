/*
 * Parses JSON text with System.Json by encoding it as UTF-8 into a memory stream for
 * JsonValue.Load. The typed helpers cast that result, and Serialize relies on ToString.
 */
using System.IO;
using System.Text;

using System.Json;

namespace VALMEBEX {
  public class JsonLite {

    public JsonLite() {}

    public static JsonValue Deserialize (string json) {
      using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
        return JsonValue.Load(ms);
      }
    }

    public static JsonObject DeserializeObject(string json) {
      // The cast throws InvalidCastException when the top-level JSON value is not an object.
      return (JsonObject) Deserialize(json);
    }
		
		public static JsonArray DeserializeArray(string json) {
			return (JsonArray) Deserialize(json);
		}
		
    public static JsonPrimitive DeserializePrimitive (string json) {
      return (JsonPrimitive) Deserialize(json);
    }

    public static string Serialize(JsonValue value) {
      return value.ToString();
    }
  }
}
