/*
 * Base for resolvers that read a plain-text package database out of a layer tar and turn it into
 * package records. A subclass supplies the file path inside the tar, a regex for name lines, a
 * regex for version lines and the package type label. ResolvePackages reads the file, and
 * ParseStatusFile pairs each name with the version found inside the same entry.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using ImageResolver.BusinessLogic.FileSystem;
using ImageResolver.Domain;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies;

public abstract class AbstractResolver : ILayerPackageResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    protected AbstractResolver(IFileSystem fileSystem,
                               IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    protected abstract Regex PackageRegex { get; }
    protected abstract Regex VersionRegex { get; }
    protected abstract string StatusFile { get; }
    protected abstract string Type { get; }

    /// <summary>
    /// The type name is the log label and the key FileSystemPackageExtractor deduplicates resolvers
    /// on.
    /// </summary>
    public override string ToString() => this.GetType().Name;

    public IList<SystemPackageDto> ResolvePackages(string extractedLayerPath)
    {
        var statusFileContent = GetStatusFileContent(extractedLayerPath);

        // Null or empty content yields an empty list without parsing.
        if (!string.IsNullOrEmpty(statusFileContent))
        {
            var packages = ParseStatusFile(statusFileContent);
            return packages;
        }

        return new List<SystemPackageDto>();
    }

    private List<SystemPackageDto> ParseStatusFile(string statusFileContent)
    {
        var packages = new List<SystemPackageDto>();
        MatchCollection matches = PackageRegex.Matches(statusFileContent);
        MatchCollection matches2 = VersionRegex.Matches(statusFileContent);
        int v = 0;
        for (int i = 0; i < matches.Count; i++)
        {
            var packageName = matches[i].Groups[1].Value.Trim();
            var entryStart = matches[i].Index;
            var entryEnd = i + 1 < matches.Count ? matches[i + 1].Index : statusFileContent.Length;
            // Both match lists are in text order, so v only moves forward. Version matches before
            // this entry's start are skipped, and the first one before the next package match
            // belongs to this entry. For "P:musl V:1.2 P:zlib", the zlib entry finds no version in
            // range and gets an empty string.
            while (v < matches2.Count && matches2[v].Index < entryStart)
            {
                v++;
            }
            var packageVersion = v < matches2.Count && matches2[v].Index < entryEnd
                ? matches2[v].Groups[1].Value.Trim()
                : string.Empty;
            var packageDetails = new SystemPackageDto(packageName, packageVersion, Type);
            _logger.Debug($"Found package {packageDetails}");
            packages.Add(packageDetails);
        }
        return packages;
    }

    private string GetStatusFileContent(string layerPath)
    {
        return _fileSystem.GetFileFromTar(layerPath, StatusFile);
    }
}
