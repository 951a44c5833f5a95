/*
 * Loads a project.assets.json file and checks that its recorded project path matches the manifest
 * being scanned. It then fills in each target entry's package name and version from its key. A
 * mismatch returns no file with InvalidFile status, and read or JSON errors are not caught here.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Parsers;

public sealed class ProjectAssetsParser
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly CancellationToken _cancellationToken;

    public ProjectAssetsParser(IFileSystem fileSystem, IExtendedLogger logger, CancellationToken cancellationToken)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _cancellationToken = cancellationToken;
    }

    public async Task<ResolveAssetsDependenciesModel> ParseProjectAssets(string projectAssetsPath, string relativePath)
    {
        var projectAssetsFile = Maybe<ProjectAssetsFile>.Set(JsonConvert.DeserializeObject<ProjectAssetsFile>(await _fileSystem.ReadFileAsync(projectAssetsPath, _logger, _cancellationToken)));
        // relativePath is checked against the restore projectPath with PathUtil.EndsWith, so an
        // assets file produced for another project is rejected before any formatting.
        if (!PathUtil.EndsWith(projectAssetsFile.Value.ProjectInfo.Restore.ProjectPath, relativePath))
            return new ResolveAssetsDependenciesModel(Maybe<ProjectAssetsFile>.None, DependencyResolverStatus.InvalidFile);

        // A missing or empty targets map skips the key formatting.
        if (!projectAssetsFile.Value.TargetFrameWorks.IsNullOrEmpty())
            FormatPackageMetadata(projectAssetsFile);

        return new ResolveAssetsDependenciesModel(projectAssetsFile, DependencyResolverStatus.Success);
    }

    /// <summary>
    /// Mutates the deserialized entries in place, because PackageName and PackageVersion are
    /// JsonIgnore and exist only in the keys. For example, "Serilog/3.1.1" gives Serilog and 3.1.1.
    /// A key without "/" gives an empty version, and any segment after the second is dropped.
    /// </summary>
    private static void FormatPackageMetadata(Maybe<ProjectAssetsFile> projectAssetsFile)
    {
        foreach (var keyValue in projectAssetsFile.Value.TargetFrameWorks)
        {
            foreach (var (key, value) in keyValue.Value)
            {
                var splittedKey = key.Split("/");
                value.PackageName = splittedKey[0];
                value.PackageVersion = splittedKey.Length > 1
                    ? splittedKey[1]
                    : string.Empty;
            }    
        }
    }
}
