/*
 * Builds the command lines for Maven resolution. A "mvn dependency:tree" call writes verbose text
 * output to a fixed file name, and two "maven-resolver" calls resolve dependencies or repositories
 * into a given output file. The IsCloud setting picks the tree template, and the cloud template
 * names the plugin with an explicit version. Manifest paths for the resolver calls go through
 * PathUtil.SanitizeFilePath with the current operating system provider.
 */
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.Maven.CommandGenerator
{
    internal sealed class MavenCommandGenerator : IMavenCommandGenerator
    {
        // https://stackoverflow.com/questions/10584097/maven-dependency-plugin-is-not-working
        private const string MavenDependencyTreeCommandFormatCloud =
            "mvn dependency:3.6.1:tree {0} -Dverbose -DoutputType=text -DoutputFile={1} {2}";

        private const string MavenDependencyTreeCommandFormatOnPrem =
            "mvn dependency:tree {0} -Dverbose -DoutputType=text -DoutputFile={1} {2}";


        private readonly IOperatingSystemProvider _operatingSystemProvider;
        private readonly ISourceResolverConfiguration _configuration;

        public MavenCommandGenerator(IOperatingSystemProvider operatingSystemProvider, ISourceResolverConfiguration configuration)
        {
            _operatingSystemProvider = operatingSystemProvider;
            _configuration = configuration;
        }

        public string BuildArgs(string configFilePath, string additionalArguments)
        {
            string settingsFilePath = configFilePath == null ? string.Empty : $"-s \"{configFilePath}\"";
            // Example: IsCloud false, a null configFilePath and additionalArguments "-q" give mvn
            // dependency:tree  -Dverbose -DoutputType=text -DoutputFile="dependency_tree.txt" -q.
            // Trim strips only the ends, so the double space left by the empty settings slot
            // stays.
            var command = string.Format(_configuration.IsCloud ? MavenDependencyTreeCommandFormatCloud : MavenDependencyTreeCommandFormatOnPrem,
                settingsFilePath,
                $"\"{Constants.MavenDependencyTreeOutputFile}\"",
                additionalArguments);
            return command.Trim();
        }

        public string BuildResolveDependenciesNativeApiArgs(string relativeFilePath, string localRepositoryFolder,
            string outputFilePath, bool ignorePrivateRepos)
        {
            var sanitizedRelativeFilePath = PathUtil.SanitizeFilePath(_operatingSystemProvider, relativeFilePath);
            // p= receives the sanitized path as returned, with no quotes added here, unlike l= and
            // o=.
            var command = $"maven-resolver dependencies p={sanitizedRelativeFilePath} l=\"{localRepositoryFolder}\" o=\"{outputFilePath}\"";
            if (ignorePrivateRepos)
            {
                command += " use-default-repo";
            }

            return command;
        }

        public string BuildResolveRepositoriesNativeApiArgs(string relativeFilePath, string localRepositoryFolder,
            string outputFilePath)
        {
            var sanitizedRelativeFilePath = PathUtil.SanitizeFilePath(_operatingSystemProvider, relativeFilePath);
            return $"maven-resolver repositories p={sanitizedRelativeFilePath} l=\"{localRepositoryFolder}\" o=\"{outputFilePath}\"";
        }
    }
}
