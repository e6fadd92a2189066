/*
 * Adapts a Json.NET JsonSerializer to RestSharp's ISerializer and IDeserializer, so request bodies
 * are written and response bodies are read with the same serializer settings. Serialize writes an
 * object through a JsonTextWriter into a string, and Deserialize parses response.Content through a
 * JsonTextReader into T.
 */
using System.IO;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace Jalmetec.Service.ClientCommunication.GcmSharp.Serialization
{
    public class NewtonsoftJsonSerializer : ISerializer, IDeserializer
    {
        private readonly JsonSerializer serializer;

        public NewtonsoftJsonSerializer(JsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        public string ContentType
        {
            get { return "application/json"; }
            // Assignments are discarded, so the reported content type is always application/json.
            set { }
        }

        public string DateFormat { get; set; }
        public string Namespace { get; set; }
        public string RootElement { get; set; }

        public string Serialize(object obj)
        {
            using (var stringWriter = new StringWriter())
            using (var jsonTextWriter = new JsonTextWriter(stringWriter))
            {
                serializer.Serialize(jsonTextWriter, obj);

                return stringWriter.ToString();
            }
        }

        public T Deserialize<T>(IRestResponse response)
        {
            // A null Content makes the StringReader constructor throw ArgumentNullException before
            // any parsing starts.
            using (var stringReader = new StringReader(response.Content))
            using (var jsonTextReader = new JsonTextReader(stringReader))
            {
                return serializer.Deserialize<T>(jsonTextReader);
            }
        }

        /// <summary>
        /// Expression-bodied, so each read builds a new instance. NullValueHandling.Ignore leaves
        /// null-valued members out of serialized JSON.
        /// </summary>
        public static NewtonsoftJsonSerializer Default =>
            new NewtonsoftJsonSerializer(new JsonSerializer
            {
                NullValueHandling = NullValueHandling.Ignore
            });
    }
}
