using System.Security.Cryptography;
using Peldera.Infra;

namespace Peldera.FileHashing.Extensions;

public static class StreamExtensions
{
    /// <summary>
    /// SHA-1 of the rest of the stream, as lowercase hex.
    /// </summary>
    public static string CalculateSha1(this Stream stream)
    {
        Ensure.NotNull(nameof(stream), stream);
        return SHA1.HashData(stream).ToHexString();
    }
}
