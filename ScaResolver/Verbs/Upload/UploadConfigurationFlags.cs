/*
 * Builds the upload-mode ScaResolverConfiguration, which reads result files made earlier rather
 * than producing them. HandleConfigurationFlags merges SCA, reports and common settings, then
 * checks each input path by making it absolute and requiring the file to exist, throwing
 * ArgumentException otherwise. SAST server settings are merged only when no SAST result file is
 * given, and a containers file that is not named is searched for beside the resolver result.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CommandLine;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.Reports;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.Verbs.Upload;

/// <summary>
/// Merges command line flags with the "scaResolver.config" file
/// </summary>
[Verb(ExecutionMode.Upload, HelpText = "Send the resolved dependencies to the cloud.")]
public sealed class UploadConfigurationFlags : IScaConfigurationFlags, ISastConfigurationFlags, IReportsConfigurationFlags, ICommonConfigurationFlags
{
    #region Common

    [Option('r', "resolver-result-path", HelpText = "Path to the file to read ScaResolver results")]
    public string ResolverResultPath { get; set; }

    [Option("containers-result-path", HelpText = "Path to the file to read containers results")]
    public string ContainersResultPath { get; set; }

    [Option("sast-result-path", HelpText = "Path to the file to read SAST results")]
    public string SastResultPath { get; set; }

    [Option("manifests-path", HelpText = "If set, the manifest files in the path will be uploaded")]
    public string ManifestsPath { get; set; }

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

public static class UploadExecutionModeExtensions
{
    public static ScaResolverConfiguration HandleConfigurationFlags(this UploadConfigurationFlags flags, IScaResolverConfiguration configuration)
    { 
        ScaResolverConfiguration parameters = new()
        {
            Mode = ExecutionMode.Upload,
            Errors = configuration.Errors
        };
        
        flags.HandleScaConfiguration(parameters, configuration);
        flags.HandleReportsConfigurationFlags(parameters,configuration);
        flags.HandleCommonConfigurationFlags(parameters, configuration);

        string? sastResultPath = flags.SastResultPath.Or(configuration.SastResultPath);
        // A blank SAST path becomes string.Empty without validation; a non-empty one must name an
        // existing file.
        parameters.SastResultPath = string.IsNullOrEmpty(sastResultPath) ? string.Empty : ValidateFilePath(sastResultPath, nameof(parameters.SastResultPath));

        // SAST connection settings are merged only when there is no SAST result file, so with a
        // file given they stay unset here.
        if (parameters.SastResultPath.IsNullOrEmpty())
        {
            flags.HandleSastConfiguration(parameters, configuration);
        }

        // The resolver result file is required: blank input yields null for ThrowIfNull, while a
        // path to a missing file throws ArgumentException from ValidateFilePath.
        parameters.ResolverResultPath = ValidateFilePath(flags.ResolverResultPath.Or(configuration.ResolverResultPath), nameof(parameters.ResolverResultPath))
            .ThrowIfNull(nameof(parameters.ResolverResultPath));
        // With no containers path from either source (an empty string still counts as given), the
        // first file with container in its name beside the resolver result is used, if there is
        // one.
        parameters.ContainersResultPath = flags.ContainersResultPath == null && configuration.ContainersResultPath == null
            ? FindContainerResultsFilePath(flags.ResolverResultPath.Or(configuration.ResolverResultPath))
            : ValidateFilePath(flags.ContainersResultPath.Or(configuration.ContainersResultPath), nameof(parameters.ContainersResultPath));

        string? manifestsPath = flags.ManifestsPath.Or(configuration.ManifestsPath);
        // The manifests path is only made absolute, not checked for existence; blank input becomes
        // string.Empty.
        parameters.ManifestsPath = string.IsNullOrEmpty(manifestsPath) ? string.Empty : Path.GetFullPath(manifestsPath);
        
        return parameters;
    }

    /// <summary>
    /// Returns null for blank input; otherwise returns the absolute path, throwing when it has no
    /// file name (ends in a separator) or names a file that does not exist.
    /// </summary>
    private static string? ValidateFilePath(this string path, string propertyName)
    {
        if (path.IsNullOrWhitespace())
        {
            return null;
        }
        path = Path.GetFullPath(path);
        if (Path.GetFileName(path).IsNullOrWhitespace() || !File.Exists(path))
        {
            throw new ArgumentException($"\"{propertyName}\" the specified path must contain an json file");
        }

        return path;
    }

    /// <summary>
    /// Searches only the resolver result's own folder, not subfolders, e.g. /out/res.json finds
    /// /out/app-containers.json; with several matches the first is whatever Directory.GetFiles
    /// lists first, which is not guaranteed to be sorted.
    /// </summary>
    private static string? FindContainerResultsFilePath(this string path)
    {
        if (path.IsNullOrWhitespace())
        {
            return null;
        }

        path = Path.GetFullPath(path);
        string directoryPath = Path.GetDirectoryName(path);
        // A root path has no parent folder, so no search is made.
        if (directoryPath.IsNullOrWhitespace())
        {
            return null;
        }

        string[] files = Directory.GetFiles(directoryPath, "*container*", SearchOption.TopDirectoryOnly);
        if (files.Length == 0)
        {
            return null;
        }

        return files.FirstOrDefault();
    }
}
