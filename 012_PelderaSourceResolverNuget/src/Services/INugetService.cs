/*
 * Declares how a project file's dependencies are resolved into an optional lock file, plus a check
 * for directories where the CLI cannot resolve them.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Nuget.Models;

namespace Peldera.SourceResolver.Nuget.Services;

public interface INugetService
{
    /// <summary>
    /// nugetConfigPath defaults to null, so callers may omit it, and the Maybe result lets
    /// resolution end with no lock file.
    /// </summary>
    Task<Maybe<ProjectLockFile>> ResolveDependencies(string fullFilePath, IScanMetadataCollectionScope scope,
        string nugetConfigPath = null);

    Task<bool> IsUnableToResolveThroughCli(string baseDirectory);
}
