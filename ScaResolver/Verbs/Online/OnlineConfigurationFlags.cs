/*
 * Builds the online-mode ScaResolverConfiguration from command-line flags and the configuration
 * file, for resolving locally and uploading to the cloud. HandleConfigurationFlags runs the shared
 * SCA, SAST, scan, package-manager, reports and common handlers in that order on one new
 * configuration object, then sets the online-only values: manifest upload, evidence and containers
 * output paths, and cloud analysis. Unlike the offline verb, these output paths are not made
 * absolute and no folders are created; AdjustEvidencePath only appends a generated .json name when
 * the path points at a folder.
 */
using System.Collections.Generic;
using CommandLine;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.PackageManagers;
using ScaResolver.CommandLineArgs.Reports;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.Verbs.Online;

/// <summary>
/// Merges command line flags with the "scaResolver.config" file
/// </summary>
[Verb(ExecutionMode.Online, true, HelpText = "Resolves the dependencies locally and upload the results to the cloud.")]
public class OnlineConfigurationFlags : IScaConfigurationFlags, ISastConfigurationFlags, IScanConfigurationFlags, IPackageManagersConfigurationFlags, IReportsConfigurationFlags, ICommonConfigurationFlags
{
    #region Common


    [Option("no-upload-manifest", HelpText = "If set, manifest files won't be uploaded")]
    public bool NoUploadManifest { get; set; }

    [Option("save-evidence-path", HelpText = "Path to the file to save evidence results")]
    public string SaveEvidencePath { get; set; }

    [Option("containers-result-path", HelpText = "Path to the file to save containers results")]
    public string ContainersResultPath { get; set; }

    [Option('l', "disable-cloud-analysis", HelpText = "Disables the evidence analysis in cloud")]
    public bool DisableEvidenceCloudAnalysis { get; set; }

    #endregion

    #region SCA Configuration

    public string ScaAppUrl { get; set; }

    public string ServerUrl { get; set; }

    public string AuthenticationServerUrl { get; set; }

    public string Account { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public ICollection<string> ProjectTeams { get; set; }

    public ICollection<string> ProjectTags { get; set; }

    public ICollection<string> ScanTags { get; set; }
    
    public SeverityThreshold SeverityThreshold { get; set; }

    public string SsoProviderName { get; set; }

    #endregion

    #region SAST Configuration

    public string SastUserName { get; set; }

    public string SastPassword { get; set; }

    public string SastProjectId { get; set; }

    public string SastProjectName { get; set; }

    public string SastServer { get; set; }

    #endregion

    #region Scan Configuration
    
    public string ScanPath { get; set; }

    public string ExcludePatterns { get; set; }

    public bool OverrideDefaultExcludes { get; set; }

    public bool IgnoreDevDependencies { get; set; }

    public bool IgnoreTestDependencies { get; set; }

    public ICollection<string> ExtractArchives { get; set; }

    public int ExtractDepth { get; set; }

    public bool EnableContainerScan { get; set; }

    public ICollection<string> ContainersImages { get; set; }

    public string ContainersImagesCacheDirectory { get; set; }

    public string PrivateDependencyType { get; set; }

    public string PrivateDependencyName { get; set; }

    public string PrivateDependencyVersion { get; set; }

    public PythonVersion? PythonVersion { get; set; }

    #endregion

    #region  Package Manager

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

    public string PoetryAdditionalParameters { get; set; }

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

    #region Reports

    public string ReportPath { get; set; }

    public ICollection<ReportType> ReportType { get; set; }

    public ICollection<ReportContent> ReportContent { get; set; }
    
    public ICollection<ReportExtension> ReportExtension { get; set; }

    #endregion

    #region General

    public string ProjectName { get; set; }

    public string LogsDirectory { get; set; }

    public Serilog.Events.LogEventLevel LogLevel { get; set; }

    public bool IsQuiet { get; set; }
    
    public string ConfigFileLocation { get; set; }
    
    public bool BypassExitCode { get; set; }
    
    public ICollection<string> Proxies { get; set; }
    
    public bool BreakOnManifestFailure { get; set; }
    
    public bool DisableParameterSanitization { get; set; }
    
    #endregion
}

public static class OnlineExecutionModeExtensions
{
    /// <summary>
    /// Each handler writes its own group of settings into parameters, which already holds the
    /// configuration file's Errors.
    /// </summary>
    public static ScaResolverConfiguration HandleConfigurationFlags(this OnlineConfigurationFlags flags, IScaResolverConfiguration configurationFile)
    {
        ScaResolverConfiguration parameters = new()
        {
            Mode = ExecutionMode.Online,
            Errors = configurationFile.Errors
        };

        flags.HandleScaConfiguration(parameters, configurationFile);
        flags.HandleSastConfiguration(parameters, configurationFile);
        flags.HandleScanConfigurationFlags(parameters, configurationFile);
        flags.HandlePackageManagersConfigurationFlags(parameters, configurationFile, new FileSystem());
        flags.HandleReportsConfigurationFlags(parameters, configurationFile);
        flags.HandleCommonConfigurationFlags(parameters, configurationFile);
        
        // The manifest upload switch comes from the flag alone, with no configuration-file
        // fallback.
        parameters.NoUploadManifest = flags.NoUploadManifest;
        // Evidence and containers paths both come from the flag or else the config file, and get a
        // file name prefixed evidence or containers when they name a folder.
        parameters.SaveEvidencePath = AdjustEvidencePath(flags.SaveEvidencePath.Or(configurationFile.SaveEvidencePath), "evidence");
        parameters.ContainersResultPath = AdjustEvidencePath(flags.ContainersResultPath.Or(configurationFile.ContainersResultPath), "containers");
        // The bool form of Or is given false as an extra argument for when neither source sets the
        // value.
        parameters.DisableEvidenceCloudAnalysis = flags.DisableEvidenceCloudAnalysis.Or(configurationFile.DisableEvidenceCloudAnalysis, false);

        return parameters;
    }

    /// <summary>
    /// Blank input is returned as given (null stays null, whitespace stays whitespace) rather than
    /// replaced by a generated name.
    /// </summary>
    private static string? AdjustEvidencePath(string? path, string filePrefix)
    {
        if (path.IsNullOrWhitespace())
        {
            return path;
        }

        // Path.GetFileName yields an empty string for a path ending in a separator, such as out/,
        // which sends it to the folder case below.
        string fileName = Path.GetFileName(path);
        // A name ending in .json is used unchanged, whether or not the file exists yet.
        if (fileName.EndsWith(".json"))
        {
            return path;
        }

        // Example: an existing folder out/ev gives out/ev/evidence-<yyyyMMdd-HHmmssfff>.json; a
        // path that is neither .json nor an existing folder, such as out/ev.txt or a folder not
        // yet created, is returned unchanged.
        if (fileName.IsNullOrWhitespace() || Directory.Exists(path))
        {
            string newFileName = $"{filePrefix}-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
            return Path.Combine(path, newFileName);
        }

        return path;
    }
}
