/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, using UTF-8 in both
 * directions.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// JSON of the web service and of the saved meta files.
    /// </summary>
    internal static class SerializeUtil
    {
        internal static string Serialize<T>(T data)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, data);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        internal static T Deserialize<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                // Null or empty text gives default(T), which is null for reference types, instead
                // of a serializer error. Any other malformed text still throws.
                return default(T);
            }
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
