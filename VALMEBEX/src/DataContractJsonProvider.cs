/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, buffering through a
 * MemoryStream and using UTF-8 to turn bytes into text and back.
 */
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;

namespace VALMEBEX
{
    public class DataContractJsonProvider : JsonProvider
    {
        public override string Serialize<T>(T value)
        {
            // A null value returns the JSON literal null before GetType is called, because GetType
            // would throw on null.
            if (value == null)
            {
                return "null";
            }

            using (MemoryStream ms = new MemoryStream())
            {
                // This uses the runtime type rather than T, so a derived instance is written with
                // its own contract.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(value.GetType());
                ser.WriteObject(ms, value);
                byte[] json = ms.ToArray();
                return Encoding.UTF8.GetString(json, 0, json.Length);
            }
        }

        public override T Deserialize<T>(string valueJson)
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(valueJson);

            using (MemoryStream ms = new MemoryStream(jsonBytes))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(ms);
            }
        }
    }
}
