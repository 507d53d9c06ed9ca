/*
 * Turns values into JSON text and back with DataContractJsonSerializer, passing the bytes through
 * a MemoryStream and the Utf8 helper in each direction.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace VALMEBEX.IceLink
{
    /// <inheritdoc />
    public class DataContractJsonProvider : JsonProvider
    {
        /// <inheritdoc />
        public override string Serialize<T>(T value)
        {
            // A null value short-circuits to the JSON literal null, since GetType below cannot be
            // called on null.
            if (value == null)
            {
                return "null";
            }

            using (var stream = new MemoryStream())
            {
                // Writing uses the value's runtime type rather than T, so a derived object passed
                // as its base type keeps its own members.
                var serializer = new DataContractJsonSerializer(value.GetType());
                serializer.WriteObject(stream, value);
                var valueArray = stream.ToArray();
                return Utf8.Decode(valueArray, 0, valueArray.Length);
            }
        }

        /// <inheritdoc />
        public override T Deserialize<T>(string valueJson)
        {
            using (var stream = new MemoryStream(Utf8.Encode(valueJson)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
