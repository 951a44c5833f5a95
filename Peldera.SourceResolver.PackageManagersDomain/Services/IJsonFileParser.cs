/*
 * Parses JSON files or strings into T and detects JSON objects.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Services;

public interface IJsonFileParser
{
    T Parse<T>(string filePath);
    T ParseString<T>(string serializedObject);
    bool IsJsonObject(string jsonString);
}
