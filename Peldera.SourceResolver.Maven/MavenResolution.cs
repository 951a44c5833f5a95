using System;
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Maven;

internal static class MavenResolution
{
    internal const string MavenResolverExecutable = "maven-resolver";
    private const string DevelopmentScopeName = "test";

    private static string? _mavenRepositoryName;

    internal static bool IsDevelopmentScope(this string scope)
        => DevelopmentScopeName.Equals(scope, StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Get a DisposableFolder in the project directory, to be used as the local (offline) maven repository.
    /// </summary>
    /// <returns>The disposable folder to use as the local repository.</returns>
    internal static DisposableFolder GetLocalRepository(
        string projectPath,
        IExtendedLogger logger,
        IFileSystem fileSystem,
        IOperatingSystemProvider operatingSystemProvider)
    {
        // Keep repository name
        if (_mavenRepositoryName == null)
        {
            _mavenRepositoryName = $"maven-repository-{fileSystem.Path.GetFileNameWithoutExtension(fileSystem.Path.GetRandomFileName())}";
        }

        return new DisposableFolder(fileSystem.Path.Combine(projectPath, _mavenRepositoryName), logger, 
            operatingSystemProvider, fileSystem);
    }
}
