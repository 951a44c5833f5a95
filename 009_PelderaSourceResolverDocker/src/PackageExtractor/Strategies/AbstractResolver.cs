/*
 * Base for resolvers that read a package manager's status file out of a layer tar and parse it
 * with two regular expressions. A subclass supplies the file path, the package and version
 * patterns, and a type label. ResolvePackages reads the file and returns an empty sequence when it
 * is missing or empty. Otherwise it yields one SystemPackageDto per package match.
 */
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.PackageExtractor.Strategies;

public abstract class AbstractResolver : ILayerPackageResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    protected abstract Regex PackageRegex { get; }
    protected abstract Regex VersionRegex { get; }
    protected abstract string StatusFile { get; }
    protected abstract string Type { get; }

    protected AbstractResolver(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// Serves as the identity for deduplication in FileSystemPackageExtractor.
    /// </summary>
    public override string ToString()
    {
        return GetType().Name ?? "";
    }

    public IEnumerable<SystemPackageDto> ResolvePackages(string extractedLayerPath)
    {
        var statusFileContent = GetStatusFileContent(extractedLayerPath);
        
        if (!string.IsNullOrEmpty(statusFileContent))
            return ParseStatusFile(statusFileContent);
            
        return Enumerable.Empty<SystemPackageDto>();
    }
        
    private IEnumerable<SystemPackageDto> ParseStatusFile(string statusFileContent)
    {
        var packages = new List<SystemPackageDto>();
        var packageMatches = PackageRegex.Matches(statusFileContent);
        var versionMatches = VersionRegex.Matches(statusFileContent);

        // Each package match starts a stanza that runs to the next package match or the end of the
        // text, and the version is searched only inside it.
        for (var i = 0; i < packageMatches.Count; i++)
        {
            var package = packageMatches[i].Groups[1].Value.Trim();
            var stanzaStart = packageMatches[i].Index;
            var stanzaEnd = i + 1 < packageMatches.Count ? packageMatches[i + 1].Index : statusFileContent.Length;
            var stanzaVersions = versionMatches.Cast<Match>().Where(m => m.Index > stanzaStart && m.Index < stanzaEnd).ToList();
            // A version match at the start of a line wins, so "Package: a\nConfig-Version:
            // 1\nVersion: 2" gives 2. Otherwise the first match in the stanza is used, and no
            // match gives an empty version. Index - 1 stays in range because matches lie strictly
            // after stanzaStart.
            var versionMatch = stanzaVersions.FirstOrDefault(m => statusFileContent[m.Index - 1] == '\n') ?? stanzaVersions.FirstOrDefault();
            var version = versionMatch?.Groups[1].Value.Trim() ?? "";
            var systemPackageDto = new SystemPackageDto(package, version, Type);

            _logger.Debug($"Found package {systemPackageDto}");
            packages.Add(systemPackageDto);
        }

        return packages;
    }
        
    private string GetStatusFileContent(string layerPath)
    {
        return _fileSystem.GetFileFromTar(layerPath, StatusFile);
    }
}
