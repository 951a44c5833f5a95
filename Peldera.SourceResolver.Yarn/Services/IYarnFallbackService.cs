/*
 * Contract for a fallback install over the main manifest and its workspaces, returning missing
 * packages grouped in a dictionary, or null.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Yarn.Services;

public interface IYarnFallbackService
{
    Task<IDictionary<string, IEnumerable<MissingPackage>>?> ApplyFallbackSystem(
        string workingDirectory, string packageJsonFilePath, IReadOnlySet<WorkspaceFile> workspacesFiles,
        bool ignoreDevDependencies = false);
}
