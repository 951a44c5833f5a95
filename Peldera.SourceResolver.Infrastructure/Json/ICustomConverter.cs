/*
 * Serializes objects to streams or JSON files and deserializes from strings, JSON files or
 * streams. Only DeserializeFromStream is synchronous.
 */
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.Json;

public interface ICustomConverter
{
    Task SerializeToStream(object value, Stream fileStream);

    Task SerializeToJsonFile(object value, string fullPath);

    Task<T> DeserializeFromString<T>(string fileContent);

    Task<T> DeserializeFromJsonFile<T>(string fullPath);

    T DeserializeFromStream<T>(Stream fileStream);
}
