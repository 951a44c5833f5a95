/*
 * Builds one MavenResolveOptions per pom.xml among the candidate paths, ordered shallowest
 * directory first. Every entry shares the one settings.xml path looked up under the base
 * directory. Paths whose file name is not pom.xml are skipped. The scanArguments parameter is not
 * read, and the result comes back as an already completed task.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IConfigurationFileProvider _configurationFileProvider;

    public MavenResolveOptionsAnalyzer(IConfigurationFileProvider configurationFileProvider)
    {
        _configurationFileProvider = configurationFileProvider;
    }

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        var resolutionConfiguration = new DependencyResolutionConfiguration();
        var fileConfigPath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, "settings.xml");
        var manifestFilePath =GetManifests(relativeFilePaths);

        foreach (string file in manifestFilePath)
        {
            resolutionConfiguration.FileResolveConfigurations.Add(file, new MavenResolveOptions(fileConfigPath));
        }
        return resolutionConfiguration.ToTask();
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        // Filtering on the exact file name, ignoring case, before ordering satisfies
        // OrderByPathHierarchy's assertion that every path contains pom.xml.
        return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("pom.xml")).OrderByPathHierarchy();
    }
}
