/*
 * Pairs a manifest's path relative to the working directory with its content held in memory.
 */
using System.Runtime.CompilerServices;

namespace Peldera.SourceResolver.ScaResolver.ManifestFiles;

public readonly record struct ManifestFile(string RelativePath, MemoryStream FileContent)
{
    public static ManifestFile Create(string relativePath, MemoryStream fileContent)
        => new(relativePath, fileContent);
}
