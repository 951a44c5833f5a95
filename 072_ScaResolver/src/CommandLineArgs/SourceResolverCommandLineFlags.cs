/*
 * Defines the options shared by the online and offline verbs. These cover the scan target,
 * exclusions, archive extraction, the dev-dependency and container switches, per-package-manager
 * parameter strings, Gradle scope and module filters, proxies and the NuGet CLI path. The class
 * inherits the common options. Each verb's extension method starts from
 * HandleSourceResolverParsedFlags, called on these flags together with the configuration.
 */
using System.Collections.Generic;
using CommandLine;
using Peldera.SourceResolver.Infrastructure;
using ScaResolver.Configuration;

namespace ScaResolver.CommandLineArgs
{
    /// <summary>
    /// Derives from the common flags, so the project name, logging and exit-code options apply to
    /// both resolving verbs.
    /// </summary>
    public class SourceResolverCommandLineFlags : CommonCommandLineFlags
    {
        /// <summary>
        /// Required, so parsing fails for both the online and offline verbs when it is missing.
        /// </summary>
        [Option('s', "scan-path", Required = true, HelpText = "Target directory to scan")]
        public string ScanPath { get; set; }

        /// <summary>
        /// Unlike the list options, this is kept as one raw string, and the parser does not split
        /// the comma-separated patterns.
        /// </summary>
        [Option('e', "excludes", HelpText = "File pattern to exclude from scan (comma separated)")]
        public string ExcludePatterns { get; set; }

        /// <summary>
        /// Nullable, so an omitted option stays null and can be told apart from either version.
        /// </summary>
        [Option("python-version", Required = false, HelpText = "Python version used to scan (V2 or V3)")]
        public ScanArgumentsConfiguration.PythonVersion? PythonVersion { get; set; }

        [Option('i', "ignore-dev-dependencies", Required = false, Default = false, HelpText = "If set, dev dependencies won't be listed")]
        public bool IgnoreDevDependencies { get; set; }
        
        /// <summary>
        /// Comma-separated; giving the option replaces the whole default list of zip, ear and war
        /// instead of adding to it.
        /// </summary>
        [Option("extract-archives", Separator = ',', HelpText = "Comma separated archives extensions to be extracted", Default = new[] { "zip", "ear", "war" })]
        public ICollection<string> ExtractArchives { get; set; }
        
        /// <summary>
        /// Defaults to 1 when the option is omitted.
        /// </summary>
        [Option("extract-depth", HelpText = "Extraction depth level", Default = 1)]
        public int ExtractDepth { get; set; }

        /// <summary>
        /// Each package-manager parameter option is held as a single string that the parser does
        /// not split.
        /// </summary>
        [Option("bower-parameters", Required = false, HelpText = "Parameters to be passed to bower package manager directly")]
        public string BowerAdditionalParameters { get; set; }

        [Option("composer-parameters", Required = false, HelpText = "Parameters to be passed to composer package manager directly")]
        public string ComposerAdditionalParameters { get; set; }

        [Option("gradle-parameters", Required = false, HelpText = "Parameters to be passed to gradle package manager directly")]
        public string GradleAdditionalParameters { get; set; }

        [Option("lerna-parameters", Required = false, HelpText = "Parameters to be passed to lerna package manager directly")]
        public string LernaAdditionalParameters { get; set; }

        [Option("maven-parameters", Required = false, HelpText = "Parameters to be passed to maven package manager directly")]
        public string MavenAdditionalParameters { get; set; }

        [Option("npm-parameters", Required = false, HelpText = "Parameters to be passed to npm package manager directly")]
        public string NpmAdditionalParameters { get; set; }

        [Option("nuget-parameters", Required = false, HelpText = "Parameters to be passed to nuget package manager directly")]
        public string NugetAdditionalParameters { get; set; }
        
        [Option("pip-parameters", Required = false, HelpText = "Parameters to be passed to pip package manager directly")]
        public string PipAdditionalParameters { get; set; }

        [Option("sbt-parameters", Required = false, HelpText = "Parameters to be passed to sbt package manager directly")]
        public string SbtAdditionalParameters { get; set; }

        [Option("yarn-parameters", Required = false, HelpText = "Parameters to be passed to yarn package manager directly")]
        public string YarnAdditionalParameters { get; set; }

        [Option("ivy-parameters", Required = false, HelpText = "Parameters to be passed to ivy package manager directly")]
        public string IvyAdditionalParameters { get; set; }

        [Option("cocoapods-parameters", Required = false, HelpText = "Parameters to be passed to cocoapods package manager directly")]
        public string CocoaPodsAdditionalParameters { get; set; }

        /// <summary>
        /// Each Gradle scope and module filter is its own comma-separated list option.
        /// </summary>
        [Option("gradle-dev-scopes", Required = false, Separator = ',', HelpText = "Gradle user defined dev dependencies scopes")]
        public ICollection<string> GradleDevDependenciesScopes { get; set; }

        [Option("gradle-plugin-scopes", Required = false, Separator = ',', HelpText = "Gradle user defined plugin scopes")]
        public ICollection<string> GradlePluginDependenciesScopes { get; set; }

        [Option("gradle-include-scopes", Required = false, Separator = ',', HelpText = "Gradle dependencies included scopes")]
        public ICollection<string> GradleIncludeScopes { get; set; }

        [Option("gradle-exclude-scopes", Required = false, Separator = ',', HelpText = "Gradle dependencies excluded scopes")]
        public ICollection<string> GradleExcludedScopes { get; set; }

        [Option("gradle-ignore-modules", Required = false, Separator = ',', HelpText = "Gradle excluded project submodules")]
        public ICollection<string> GradleModulesToIgnore { get; set; }

        [Option("gradle-include-modules", Required = false, Separator = ',', HelpText = "Gradle include project submodules")]
        public ICollection<string> GradleModulesToInclude { get; set; }

        /// <summary>
        /// There is no Separator, so values follow the option as separate tokens. When the option
        /// is given, the parser rejects zero values or more than two.
        /// </summary>
        [Option("proxies", Required = false, Min = 1, Max = 2, HelpText = "Proxies to be used (at least 1 and no more than 2)")]
        public ICollection<string> Proxies { get; set; }

        /// <summary>
        /// Off unless the flag is given.
        /// </summary>
        [Option("scan-containers", Required = false, Default = false, HelpText = "Enables container scan")]
        public bool EnableContainerScan { get; set; }

        [Option("nugetcli-path", Required = false, HelpText = "Path to nuget cli executable")]
        public string NugetCliPath { get; set; }
    }
}
