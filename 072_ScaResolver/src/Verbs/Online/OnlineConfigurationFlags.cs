/*
 * Declares the options for the "online" verb, which resolves dependencies locally and uploads
 * them. It is marked as the default verb, so it applies when no verb is named. Along with the SCA
 * cloud, SAST, scan, package-manager, report and common flag groups, it adds three options of its
 * own that control manifest upload and evidence handling.
 * OnlineExecutionModeExtensions.HandleConfigurationFlags turns an instance into a
 * ScaResolverConfiguration, using the configuration file as the fallback for most values.
 */
using System.Collections.Generic;
using CommandLine;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.PackageManagers;
using ScaResolver.CommandLineArgs.Reports;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Serilog.Events;


namespace ScaResolver.Verbs.Online
{
    [Verb("online", true, HelpText = "Resolves the dependencies locally and upload the results to the cloud.")]
    public class OnlineConfigurationFlags :
        IScaConfigurationFlags,
        ISastConfigurationFlags,
        IScanConfigurationFlags,
        IPackageManagersConfigurationFlags,
        IReportsConfigurationFlags,
        ICommonConfigurationFlags
    {
        /// <summary>
        /// This is copied straight into the configuration, with no fallback to the configuration
        /// file.
        /// </summary>
        [Option("no-upload-manifest", HelpText = "If set, manifest files won't be uploaded")]
        public bool NoUploadManifest { get; set; }

        /// <summary>
        /// The flag wins over the configuration file. When the value ends in a separator or names
        /// an existing directory, a file named evidence-&lt;timestamp&gt;.json is added to it.
        /// </summary>
        [Option("save-evidence-path", HelpText = "Path to the file to save evidence results")]
        public string SaveEvidencePath { get; set; }

        /// <summary>
        /// It is merged with Or, so false counts as unset. When the flag is false, the
        /// configuration file's value is used.
        /// </summary>
        [Option('l', "disable-cloud-analysis", HelpText = "Disables the evidence analysis in cloud")]
        public bool DisableEvidenceCloudAnalysis { get; set; }

        #region IScaFlags

        /// <summary>
        /// The cloud connection and credentials are read by HandleScaConfiguration.
        /// </summary>
        public string ScaAppUrl { get; set; }
        public string ServerUrl { get; set; }
        public string AuthenticationServerUrl { get; set; }
        public string Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public ICollection<string> ProjectTeams { get; set; }
        public ICollection<string> ProjectTags { get; set; }
        public ICollection<string> ScanTags { get; set; }
        /// <summary>
        /// ScanRiskCalculator compares this level with the high, medium and low vulnerability
        /// counts of a risk report summary.
        /// </summary>
        public SeverityThreshold SeverityThreshold { get; set; }
        public string SsoProviderName { get; set; }

        #endregion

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
        /// The scan scope and private dependency settings are read by HandleScanConfigurationFlags.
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
        public string IvyReportTarget { get; set; }
        public string IvyReportFilesDir { get; set; }
        public string NetRcPath { get; set; }


        #endregion

        #region IReportsConfigurationFlags

        /// <summary>
        /// The report output settings are read by HandleReportsConfigurationFlags.
        /// </summary>
        public string ReportPath { get; set; }
        public ICollection<ScaAppClient.ServiceClients.ReportExporter.Enums.ReportType> ReportType { get; set; }
        public ICollection<ScaAppClient.ServiceClients.ReportExporter.Enums.ReportContent> ReportContent { get; set; }
        public ICollection<ScaAppClient.ServiceClients.ReportExporter.Enums.ReportExtension> ReportExtension { get; set; }

        #endregion

        #region ICommonConfigurationFlags

        /// <summary>
        /// These are read by HandleCommonConfigurationFlags.
        /// </summary>
        public string ProjectName { get; set; }
        public LogEventLevel LogLevel { get; set; }
        public bool IsQuiet { get; set; }
        public string ConfigFileLocation { get; set; }
        public bool BypassExitCode { get; set; }
        public ICollection<string> Proxies { get; set; }
        public bool BreakOnManifestFailure { get; set; }

        #endregion
    }

}
