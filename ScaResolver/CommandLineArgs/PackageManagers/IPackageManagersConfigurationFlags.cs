/*
 * Declares the command line options aimed at individual package managers: the Python version, one
 * free-form parameter string per package manager, Gradle scope and module lists, tool and
 * credential file paths, and the Ivy report settings. Every option is optional.
 */
using System.Collections.Generic;
using CommandLine;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace ScaResolver.CommandLineArgs.PackageManagers
{
    public interface IPackageManagersConfigurationFlags
    {
        /// <summary>
        /// Nullable, so an absent option stays null instead of taking a default enum value. The
        /// parser accepts the enum's member names, such as V2 or V3.
        /// </summary>
        [Option("python-version", Required = false, HelpText = "Python version used to scan (V2 or V3)")]
        PythonVersion? PythonVersion { get; set; }

        /// <summary>
        /// Each parameter option is a single string with no Separator, so several parameters must
        /// reach the program as one argument, for example by quoting them in the shell.
        /// </summary>
        [Option("bower-parameters", Required = false, HelpText = "Parameters to be passed to bower package manager directly")]
        string BowerAdditionalParameters { get; set; }

        [Option("composer-parameters", Required = false, HelpText = "Parameters to be passed to composer package manager directly")]
        string ComposerAdditionalParameters { get; set; }

        [Option("gradle-parameters", Required = false, HelpText = "Parameters to be passed to gradle package manager directly")]
        string GradleAdditionalParameters { get; set; }

        [Option("lerna-parameters", Required = false, HelpText = "Parameters to be passed to lerna package manager directly")]
        string LernaAdditionalParameters { get; set; }

        [Option("maven-parameters", Required = false, HelpText = "Parameters to be passed to maven package manager directly")]
        string MavenAdditionalParameters { get; set; }

        [Option("npm-parameters", Required = false, HelpText = "Parameters to be passed to npm package manager directly")]
        string NpmAdditionalParameters { get; set; }

        [Option("nuget-parameters", Required = false, HelpText = "Parameters to be passed to nuget package manager directly")]
        string NugetAdditionalParameters { get; set; }

        [Option("pip-parameters", Required = false, HelpText = "Parameters to be passed to pip package manager directly")]
        string PipAdditionalParameters { get; set; }

        [Option("sbt-parameters", Required = false, HelpText = "Parameters to be passed to sbt package manager directly")]
        string SbtAdditionalParameters { get; set; }

        [Option("yarn-parameters", Required = false, HelpText = "Parameters to be passed to yarn package manager directly")]
        string YarnAdditionalParameters { get; set; }

        [Option("ivy-parameters", Required = false, HelpText = "Parameters to be passed to ivy package manager directly")]
        string IvyAdditionalParameters { get; set; }

        [Option("cocoapods-parameters", Required = false, HelpText = "Parameters to be passed to cocoapods package manager directly")]
        string CocoaPodsAdditionalParameters { get; set; }

        [Option("poetry-parameters", Required = false, HelpText = "Parameters to be passed to poetry package manager directly")]
        string PoetryAdditionalParameters { get; set; }

        /// <summary>
        /// The Gradle scope and module lists split on commas, so "--gradle-exclude-scopes
        /// test,testRuntime" gives two entries.
        /// </summary>
        [Option("gradle-dev-scopes", Required = false, Separator = ',', HelpText = "Gradle user defined dev dependencies scopes")]
        ICollection<string> GradleDevDependenciesScopes { get; set; }

        [Option("gradle-plugin-scopes", Required = false, Separator = ',', HelpText = "Gradle user defined plugin scopes")]
        ICollection<string> GradlePluginDependenciesScopes { get; set; }

        /// <summary>
        /// Include and exclude scopes are separate options, and nothing here stops the same scope
        /// from appearing in both.
        /// </summary>
        [Option("gradle-include-scopes", Required = false, Separator = ',', HelpText = "Gradle dependencies included scopes")]
        ICollection<string> GradleIncludeScopes { get; set; }

        [Option("gradle-exclude-scopes", Required = false, Separator = ',', HelpText = "Gradle dependencies excluded scopes")]
        ICollection<string> GradleExcludedScopes { get; set; }

        /// <summary>
        /// The module lists work the same way: the ignore and include lists can both be given, and
        /// nothing here relates them.
        /// </summary>
        [Option("gradle-ignore-modules", Required = false, Separator = ',', HelpText = "Gradle excluded project submodules")]
        ICollection<string> GradleModulesToIgnore { get; set; }

        [Option("gradle-include-modules", Required = false, Separator = ',', HelpText = "Gradle include project submodules")]
        ICollection<string> GradleModulesToInclude { get; set; }

        /// <summary>
        /// The path is taken as a string; the parser does not check that the file exists.
        /// </summary>
        [Option("nugetcli-path", Required = false, HelpText = "Path to nuget cli executable")]
        string NugetCliPath { get; set; }

        /// <summary>
        /// Like the nuget path, the .netrc location is stored only as text.
        /// </summary>
        [Option("netrc-path", Required = false, HelpText = "Path to the .netrc file with the private registries credentials")]
        string NetRcPath { get; set; }

        /// <summary>
        /// The help text pairs this with --ivy-report-files-dir, but both are optional, so the
        /// parser does not enforce the pairing.
        /// </summary>
        [Option("ivy-report-target", Required = false, HelpText = "Ivy target that writes the dependencies reports (with --ivy-report-files-dir)")]
        string IvyReportTarget { get; set; }

        [Option("ivy-report-files-dir", Required = false, HelpText = "Directory the ivy target writes the dependencies reports to (with --ivy-report-target)")]
        string IvyReportFilesDir { get; set; }
    }
}
