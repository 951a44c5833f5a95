/*
 * Newtonsoft.Json serialization to and from streams, files and strings, using a fresh default
 * JsonSerializer each time. Every public method logs failures at Error and rethrows the original
 * exception. File access goes through the injected IFileSystem, so an in-memory file system can
 * replace the disk.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Infrastructure.Json
{
    public sealed class CustomConverter : ICustomConverter
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public CustomConverter(IFileSystem fileSystem, IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        /// <summary>
        /// Serializes an object to a given stream.
        /// </summary>
        public async Task SerializeToStream(object value, Stream fileStream)
        {
            try
            {
                // Disposing the writers also closes fileStream, so the caller's stream is closed
                // once this returns.
                await using (var streamWriter = new StreamWriter(fileStream))
                await using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
                {
                    var serializer = new JsonSerializer();
                    serializer.Serialize(jsonWriter, value);
                    await jsonWriter.FlushAsync();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Something went wrong serializing the object.", e);
                throw;
            }
        }

        /// <summary>
        /// Serializes an object and stores it into given path
        /// </summary>
        public async Task SerializeToJsonFile(object value, string fullPath)
        {
            try
            {
                // FileMode.Create truncates an existing file or creates a new one; the directory
                // must already exist.
                await using var fileStream = _fileSystem.File.Open(fullPath, FileMode.Create);
                await using var streamWriter = new StreamWriter(fileStream);
                await using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
                {
                    var serializer = new JsonSerializer();
                    serializer.Serialize(jsonWriter, value);
                    await jsonWriter.FlushAsync();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Something went wrong serializing the object.", e);
                throw;
            }
        }

        public async Task<T?> DeserializeFromString<T>(string fileContent)
        {
            try
            {
                // The string is written into a MemoryStream so it can be read with the same reader
                // setup the file and stream paths use.
                await using var fileStream = await GenerateStreamFromString(fileContent);
                using var streamReader = new StreamReader(fileStream);
                await using var jsonReader = new JsonTextReader(streamReader);
                var serializer = new JsonSerializer();
                // Malformed JSON throws from the reader, and the exception is logged and rethrown.
                return serializer.Deserialize<T>(jsonReader);
            }
            catch (Exception e)
            {
                _logger.Error("Something went wrong deserializing from string.", e);
                throw;
            }
        }

        public async Task<T?> DeserializeFromJsonFile<T>(string fullPath)
        {
            try
            {
                // OpenRead throws for a missing file, and the logged error includes the path.
                await using var fileStream = _fileSystem.File.OpenRead(fullPath);
                using var streamReader = new StreamReader(fileStream);
                await using var jsonReader = new JsonTextReader(streamReader);
                var serializer = new JsonSerializer();
                return serializer.Deserialize<T>(jsonReader);
            }
            catch (Exception e)
            {
                _logger.Error($"Something went wrong deserializing the file. File path: {fullPath}", e);
                throw;
            }
        }

        /// <summary>
        /// Deserializes an object from a given stream
        /// </summary>
        public T? DeserializeFromStream<T>(Stream fileStream)
        {
            try
            {
                // The reader takes over fileStream and closes it on return, so the caller cannot
                // reuse it.
                using var streamReader = new StreamReader(fileStream);
                using JsonReader jsonReader = new JsonTextReader(streamReader);
                var serializer = new JsonSerializer();
                return serializer.Deserialize<T>(jsonReader);
            }
            catch (Exception e)
            {
                _logger.Error($"Something went wrong deserializing from the stream.", e);
                throw;
            }
        }

        private static async Task<Stream> GenerateStreamFromString(string content)
        {
            // Disposing the writer would close the MemoryStream, so it stays undisposed; the
            // content is written as UTF-8 and the position is reset to 0 so the reader starts at
            // the beginning.
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            await writer.WriteAsync(content);
            await writer.FlushAsync();
            stream.Position = 0;
            return stream;
        }
    }
}
