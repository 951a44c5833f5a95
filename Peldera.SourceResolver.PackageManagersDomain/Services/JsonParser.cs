using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    public sealed class JsonParser : IJsonFileParser
    { 
        /// <summary>
        /// Read the json file and return at the required type
        /// </summary>
        public T Parse<T>(string filePath)
        {
            using var rd = new StreamReader(filePath);
            return JsonConvert.DeserializeObject<T>(rd.ReadToEnd());
        }
        
        /// <summary>
        /// Deserialize the passed string and return at the required type
        /// </summary>
        public T ParseString<T>(string serializedObject)
        {
            return JsonConvert.DeserializeObject<T>(serializedObject);
        }

        /// <summary>
        /// Validate if the passed string is valid JSON object or not
        /// </summary>
        public bool IsJsonObject(string jsonString)
        {
            try
            {
                return JToken.Parse(jsonString) is JObject;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
