/*
 * Computes SHA-1 digests as hex strings from either a stream or a byte collection, and adds a
 * variant that ignores whitespace by handing the bytes to an extension method.
 */
using System.Security.Cryptography;
using Peldera.FileHashing.Extensions;
using Peldera.Infra;

namespace Peldera.SourceResolver.FolderAnalysis;

public static class Sha1Utils
{
    public static string CalculateSha1(Stream stream)
    {
        Ensure.NotNull(nameof(stream), stream);

        using var sha1 = SHA1.Create();
        // Hashes from the stream's current position to its end, and each call uses its own SHA1
        // instance that is disposed afterwards.
        return sha1
            .ComputeHash(stream)
            .ToHexString();
    }

    public static string CalculateSha1(IReadOnlyCollection<byte> bytes)
    {
        Ensure.NotNull(nameof(bytes), bytes);

        using var sha1 = SHA1.Create();
        // ComputeHash needs a byte array, so the collection is copied into one first.
        return sha1
            .ComputeHash(bytes.ToArray())
            .ToHexString();
    }

    public static string CalculateSha1IgnoreWhitespace(IReadOnlyCollection<byte> bytes)
    {
        Ensure.NotNull(nameof(bytes), bytes);

        return bytes
            .CalculateSpacelessSha1();
    }
}
