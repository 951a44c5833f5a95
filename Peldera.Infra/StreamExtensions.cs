/*
 * Copies a stream into a new MemoryStream positioned at 0, and builds string and byte-array
 * readers on that copy. Copying starts from the source's current position.
 */
using System.IO;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public static class StreamExtensions
    {
        public static async Task<MemoryStream> CopyToNewMemoryStreamAsync(this Stream value, bool resetOriginal = true)
        {
            var memoryStream = new MemoryStream();
            await value.CopyToAsync(memoryStream);
            // Seeking back needs a seekable source; with resetOriginal false, non-seekable streams
            // also work.
            if (resetOriginal)
            {
                value.Seek(0, SeekOrigin.Begin);
            }
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }

        /// <summary>
        /// Decodes as UTF-8 and leaves the source unrewound; the data is copied twice, once here
        /// and once inside ToBytesAsync.
        /// </summary>
        public static async Task<string> ToStringAsync(this Stream value) =>
            System.Text.Encoding.UTF8.GetString((await (await value.CopyToNewMemoryStreamAsync(false)).ToBytesAsync()));

        public static async Task<byte[]> ToBytesAsync(this Stream value) => (await value.CopyToNewMemoryStreamAsync(false)).ToArray();
    }
}
