/*
 * Builds command lines for two resolution paths. One is a mvn dependency:tree call that writes a
 * text tree to a fixed file. The other calls the native resolver executable with the project,
 * local repository and output paths.
 */
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.Maven.CommandGenerator;

internal sealed class MavenCommandGenerator : IMavenCommandGenerator
{
    private const string MavenDependencyTreeCommandFormat =
        "mvn dependency:tree {0} -DoutputType=text -DoutputFile={1} {2}";

    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public MavenCommandGenerator(IOperatingSystemProvider operatingSystemProvider)
    {
        _operatingSystemProvider = operatingSystemProvider;
    }

    /// <summary>
    /// Example: no settings path and "-U" give mvn dependency:tree  -DoutputType=text
    /// -DoutputFile="dependency_tree.txt" -U. The empty settings slot leaves a double space inside,
    /// which Trim does not remove; a null additionalArguments only leaves a trailing space, which
    /// Trim drops.
    /// </summary>
    public string BuildArgs(string configFilePath, string additionalArguments) =>
        string.Format(
            MavenDependencyTreeCommandFormat,
            configFilePath == null ? string.Empty : $"-s \"{configFilePath}\"",
            $"\"{Constants.MavenDependencyTreeOutputFile}\"",
            additionalArguments)
        .Trim();

    /// <summary>
    /// Only the project path is sanitized; the repository and output paths are passed as given, in quotes.
    /// </summary>
    public string BuildNativeApiArgs(string relativeFilePath, string localRepositoryFolder, string outputFilePath)
    {
        var sanitizeRelativeFilePath = PathUtil.SanitizeFilePath(_operatingSystemProvider, relativeFilePath);
        return
            $"{MavenResolution.MavenResolverExecutablePath} -p {sanitizeRelativeFilePath} -l \"{localRepositoryFolder}\" -o \"{outputFilePath}\"";
    }
}
