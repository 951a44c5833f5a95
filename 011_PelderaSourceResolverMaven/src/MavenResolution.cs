/*
 * Shared Maven helpers: a maven-resolver executable path beside the calling assembly, a
 * case-insensitive check for the test scope, and creation of a uniquely named disposable local
 * repository folder inside a project.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
internal static class MavenResolution
{
    internal static readonly string MavenResolverExecutablePath = Path.Combine(
        Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? string.Empty, "maven-resolver");

    private const string DevelopmentScopeName = "test";

    internal static bool IsDevelopmentScope(this string scope)
    {
        // Null or any other scope compares false; "Test" and "TEST" both count as development.
        return DevelopmentScopeName.Equals(scope, StringComparison.InvariantCultureIgnoreCase);
    }

    public static DisposableFolder GetLocalRepository(
        string projectPath,
        IExtendedLogger logger,
        IOperatingSystemProvider operatingSystemProvider)
    {
        // GetRandomFileName returns an 8.3-style name; dropping the extension leaves eight random
        // characters, giving names such as maven-repository-k3x9q2ab.
        return new DisposableFolder(
            Path.Combine(projectPath, "maven-repository-" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName())),
            logger,
            operatingSystemProvider);
    }
}
