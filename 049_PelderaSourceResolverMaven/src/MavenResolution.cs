/*
 * Shared Maven helpers: where the resolver executable sits beside the loaded assembly, a scope
 * check, and creation of a uniquely named local repository folder.
 */
using System.Reflection;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Maven;

internal static class MavenResolution
{
    private const string DevelopmentScopeName = "test";

    internal static readonly string MavenResolverExecutablePath = Path.Combine(
        Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? string.Empty,
        "maven-resolver");

    /// <summary>
    /// The comparison ignores case, so "Test" and "TEST" both count as the development scope.
    /// </summary>
    internal static bool IsDevelopmentScope(this string scope)
        => DevelopmentScopeName.Equals(scope, StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// The folder is placed inside projectPath and named "maven-repository-" plus a random name
    /// with its extension dropped, so repeated calls get distinct folders.
    /// </summary>
    public static DisposableFolder GetLocalRepository(
        string projectPath,
        IExtendedLogger logger,
        IOperatingSystemProvider operatingSystemProvider)
    {
        return new DisposableFolder(
            Path.Combine(projectPath, $"maven-repository-{Path.GetFileNameWithoutExtension(Path.GetRandomFileName())}"),
            logger,
            operatingSystemProvider);
    }
}
