/*
 * Declares the options for the "upload" verb, which sends results that were already resolved to
 * the cloud. It has no scan or package-manager flags, so nothing is resolved here. Its own options
 * name existing result files and an optional manifest folder.
 */
using System.Collections.Generic;
using CommandLine;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.Reports;
using Serilog.Events;

namespace ScaResolver.Verbs.Upload;

[Verb("upload", HelpText = "Send the resolved dependencies to the cloud.")]
public sealed class UploadConfigurationFlags :
    IScaConfigurationFlags,
    ISastConfigurationFlags,
    IReportsConfigurationFlags,
    ICommonConfigurationFlags
{
    /// <summary>
    /// This is required and must name an existing file. The upload handler throws when the path is
    /// missing or the file does not exist.
    /// </summary>
    [Option('r', "resolver-result-path", HelpText = "Path to the file to read ScaResolver results")]
    public string ResolverResultPath { get; set; }

    /// <summary>
    /// When this is set, it must name an existing file, and the SAST server settings are then not
    /// merged at all.
    /// </summary>
    [Option("sast-result-path", HelpText = "Path to the file to read SAST results")]
    public string SastResultPath { get; set; }

    /// <summary>
    /// This is made absolute but not checked for existence; an empty value becomes string.Empty.
    /// </summary>
    [Option("manifests-path", HelpText = "If set, the manifest files in the path will be uploaded")]
    public string ManifestsPath { get; set; }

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
    public SeverityThreshold SeverityThreshold { get; set; }
    public string SsoProviderName { get; set; }

    #endregion

    #region ISastFlags

    /// <summary>
    /// These are used only when no SAST result path is given.
    /// </summary>
    public string SastUserName { get; set; }
    public string SastPassword { get; set; }
    public string SastProjectId { get; set; }
    public string SastProjectName { get; set; }
    public string SastServer { get; set; }

    #endregion

    #region IReportsConfigurationFlags

    public string ReportPath { get; set; }
    public ICollection<ScaAppClient.ServiceClients.ReportExporter.Enums.ReportType> ReportType { get; set; }
    public ICollection<ScaAppClient.ServiceClients.ReportExporter.Enums.ReportContent> ReportContent { get; set; }
    public ICollection<ScaAppClient.ServiceClients.ReportExporter.Enums.ReportExtension> ReportExtension { get; set; }

    #endregion

    #region ICommonConfigurationFlags

    public string ProjectName { get; set; }
    public LogEventLevel LogLevel { get; set; }
    public bool IsQuiet { get; set; }
    public string ConfigFileLocation { get; set; }
    public bool BypassExitCode { get; set; }
    public ICollection<string> Proxies { get; set; }
    public bool BreakOnManifestFailure { get; set; }

    #endregion
}
