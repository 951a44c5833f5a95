/*
 * Declares the command-line options for the "offline" verb, which resolves dependencies without
 * the cloud. The class declares only two options of its own, both of them output paths. The other
 * properties satisfy the SAST, scan, package-manager and common flag interfaces.
 * OfflineExecutionModeExtensions.HandleConfigurationFlags passes these properties to the shared
 * handlers. There are no cloud credential, severity or report members, because this verb
 * implements neither the SCA interface nor the reports interface.
 */
using System.Collections.Generic;
using CommandLine;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.PackageManagers;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Serilog.Events;

namespace ScaResolver.Verbs.Offline
{
    [Verb("offline", HelpText = "Resolves the dependencies locally without using the cloud.")]
    public sealed class OfflineConfigurationFlags :
        ISastConfigurationFlags,
        IScanConfigurationFlags,
        IPackageManagersConfigurationFlags,
        ICommonConfigurationFlags
    {
        /// <summary>
        /// The value may be a .json path, a directory or another file path. The offline handler
        /// makes it absolute and creates the missing folders. For a directory it adds a timestamped
        /// file name. If neither this flag nor the configuration file gives a value, the handler
        /// throws.
        /// </summary>
        [Option('r', "resolver-result-path",
            HelpText = "Path to directory/file to save ScaResolver results")]
        public string ResolverResultPath { get; set; }

        /// <summary>
        /// This path is resolved only when the SAST handler produced a server. The rules are the
        /// same as for the resolver path, with "sast" in any generated file name.
        /// </summary>
        [Option("sast-result-path", HelpText = "Path to directory/file to save SAST results")]
        public string SastResultPath { get; set; }

        #region ISastFlags

        /// <summary>
        /// These are read by HandleSastConfiguration, together with the configuration file.
        /// </summary>
        public string SastUserName { get; set; }
        public string SastPassword { get; set; }
        public string SastProjectId { get; set; }
        public string SastProjectName { get; set; }
        public string SastServer { get; set; }

        #endregion

        #region IScanFlags

        /// <summary>
        /// The scan scope settings are read by HandleScanConfigurationFlags.
        /// </summary>
        public string ScanPath { get; set; }
        public string ExcludePatterns { get; set; }
        public bool OverrideDefaultExcludes { get; set; }
        public bool IgnoreDevDependencies { get; set; }
        public ICollection<string> ExtractArchives { get; set; }
        public int ExtractDepth { get; set; }
        public bool EnableContainerScan { get; set; }
        public ICollection<string> ContainersImages { get; set; }
        public string PrivateDependencyType { get; set; }
        public string PrivateDependencyName { get; set; }
        public string PrivateDependencyVersion { get; set; }

        #endregion

        #region ICommonFlags

        /// <summary>
        /// ProjectName also names the generated result files; when it is null, "project-name" is
        /// used.
        /// </summary>
        public string ProjectName { get; set; }
        public LogEventLevel LogLevel { get; set; }
        public bool IsQuiet { get; set; }
        public string ConfigFileLocation { get; set; }
        public bool BypassExitCode { get; set; }
        public ICollection<string> Proxies { get; set; }
        public bool BreakOnManifestFailure { get; set; }

        #endregion

        #region IPackageManagersConfigurationFlags

        /// <summary>
        /// This is nullable, so null means no Python version was given.
        /// </summary>
        public PythonVersion? PythonVersion { get; set; }
        public string BowerAdditionalParameters { get; set; }
        public string ComposerAdditionalParameters { get; set; }
        public string GradleAdditionalParameters { get; set; }
        public string LernaAdditionalParameters { get; set; }
        public string MavenAdditionalParameters { get; set; }
        public string NpmAdditionalParameters { get; set; }
        public string NugetAdditionalParameters { get; set; }
        public string PipAdditionalParameters { get; set; }
        public string SbtAdditionalParameters { get; set; }
        public string YarnAdditionalParameters { get; set; }
        public string IvyAdditionalParameters { get; set; }
        public string CocoaPodsAdditionalParameters { get; set; }
        public ICollection<string> GradleDevDependenciesScopes { get; set; }
        public ICollection<string> GradlePluginDependenciesScopes { get; set; }
        public ICollection<string> GradleIncludeScopes { get; set; }
        public ICollection<string> GradleExcludedScopes { get; set; }
        public ICollection<string> GradleModulesToIgnore { get; set; }
        public ICollection<string> GradleModulesToInclude { get; set; }
        public string NugetCliPath { get; set; }
        public string NetRcPath { get; set; }
        public string IvyReportTarget { get; set; }
        public string IvyReportFilesDir { get; set; }

        #endregion
    }
}
