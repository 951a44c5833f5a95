/*
 * Turns the offline verb's command-line flags plus a loaded configuration file into a
 * ScaResolverConfiguration for purely local resolution. The flags class is a property bag filled
 * by the command-line parser; HandleConfigurationFlags runs the shared SAST, scan, common and
 * package-manager handlers on one new configuration object and then works out the result-file
 * paths itself. Path handling turns a directory or a .json path into a concrete output file,
 * creating folders along the way, and names generated files from the project name, a result kind
 * and a millisecond timestamp.
 */
using System.Collections.Generic;
using CommandLine;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.PackageManagers;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.Verbs.Offline;

/// <summary>
/// Merges command line flags with the "scaResolver.config" file
/// </summary>
[Verb(ExecutionMode.Offline, HelpText = "Resolves the dependencies locally without using the cloud.")]
public sealed class OfflineConfigurationFlags : ISastConfigurationFlags, IScanConfigurationFlags, IPackageManagersConfigurationFlags, ICommonConfigurationFlags
{
    #region Common

    [Option('r', "resolver-result-path", HelpText = "Path to directory/file to save ScaResolver results")]
    public string ResolverResultPath { get; set; }

    [Option("containers-result-path", HelpText = "Path to directory/file to save containers results")]
    public string ContainersResultPath { get; set; }

    [Option("sast-result-path", HelpText = "Path to directory/file to save SAST results")]
    public string SastResultPath { get; set; }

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

    public string NetRcPath { get; set; }

    public string IvyReportTarget { get; set; }

    public string IvyReportFilesDir { get; set; }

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

public static class OfflineExecutionModeExtensions
{
    /// <summary>
    /// Errors from the configuration file are carried into the result. The new object holds only
    /// Mode and Errors until the handlers run, and the path logic below reads ProjectName,
    /// EnableContainerScan and SastServer from it, so the handlers must come first.
    /// </summary>
    public static ScaResolverConfiguration HandleConfigurationFlags(this OfflineConfigurationFlags flags, IScaResolverConfiguration configurationFile)
    {
        ScaResolverConfiguration parameters = new()
        {
            Mode = ExecutionMode.Offline,
            Errors = configurationFile.Errors
        };

        flags.HandleSastConfiguration(parameters, configurationFile);
        flags.HandleScanConfigurationFlags(parameters, configurationFile);
        flags.HandleCommonConfigurationFlags(parameters, configurationFile);
        flags.HandlePackageManagersConfigurationFlags(parameters, configurationFile, new FileSystem());

        // The resolver result path is mandatory: a missing or whitespace value makes
        // AdjustResultsPath return null, which ThrowIfNull rejects; generated names use the tag
        // sca.
        parameters.ResolverResultPath = AdjustResultsPath(flags.ResolverResultPath.Or(configurationFile.ResolverResultPath), parameters.ProjectName, "sca").ThrowIfNull(nameof(parameters.ResolverResultPath));
        if (parameters.EnableContainerScan)
        {
            // When neither the flag nor the config file names a containers path (an empty string
            // still counts as named), the file goes next to the resolver result, e.g.
            // /out/res.json gives /out/<project>-containers-<timestamp>.json.
            parameters.ContainersResultPath = flags.ContainersResultPath == null && configurationFile.ContainersResultPath == null
                ? AdjustContainersResultsPath(flags.ResolverResultPath.Or(configurationFile.ResolverResultPath), parameters.ProjectName, "containers")
                : AdjustResultsPath(flags.ContainersResultPath.Or(configurationFile.ContainersResultPath), parameters.ProjectName, "containers");
        }
        // A SAST result path is required only when a SAST server is configured.
        if (!parameters.SastServer.IsNullOrEmpty())
        {
            parameters.SastResultPath = AdjustResultsPath(flags.SastResultPath.Or(configurationFile.SastResultPath), parameters.ProjectName, "sast").ThrowIfNull(nameof(parameters.SastResultPath));
        }

        return parameters;
    }

    /// <summary>
    /// Returns null for blank input; otherwise works on the absolute path, keeping file paths and
    /// appending a generated name when the path is a directory.
    /// </summary>
    private static string? AdjustResultsPath(this string path, string projectName, string type)
    {
        if (path.IsNullOrWhitespace())
        {
            return null;
        }
        path = Path.GetFullPath(path);
        // Any path whose text includes .json is taken as the target file, and its parent folder is
        // created so a later write has somewhere to go.
        if (path.Contains(".json"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            return path;
        }

        // IsDirectory may itself create folders, so by this point a missing extensionless path
        // already exists as a directory.
        if (!IsDirectory(path))
        {
            return path;
        }
        
        // Example: a null project name and type sca give
        // project-name-sca-<yyyyMMdd-HHmmssfff>.json after SanitizeFileName; the milliseconds keep
        // runs within the same second apart.
        string fileName = $"{(projectName ?? "project-name").SanitizeFileName()}-{type}-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
        return Path.Combine(path, fileName);
    }

    /// <summary>
    /// Derives a containers file from the resolver result path: a .json or non-directory path gets
    /// a generated name in its parent folder, while a directory gets the generated name inside it.
    /// </summary>
    private static string? AdjustContainersResultsPath(this string path, string projectName, string type)
    {
        if (path.IsNullOrWhitespace())
        {
            return null;
        }
        path = Path.GetFullPath(path);
        // Taken before IsDirectory runs, so the parent is known even when the path itself is then
        // treated as a file.
        string directoryPath = Path.GetDirectoryName(path);

        string fileName = $"{(projectName ?? "project-name").SanitizeFileName()}-{type}-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
        if (path.EndsWith(".json") || !IsDirectory(path))
        {
            return Path.Combine(directoryPath, fileName);
        }

        return Path.Combine(path, fileName);
    }

    /// <summary>
    /// Classifies a path as file or folder and has side effects: it may create the parent folder or
    /// the path itself.
    /// </summary>
    private static bool IsDirectory(string path)
    {
        if (File.Exists(path))
        {
            return false;
        }
        // A missing path with an extension, such as out/res.txt, is taken as a file, and only its
        // parent folder is created.
        if (!Directory.Exists(path) && Path.HasExtension(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            return false;
        }
        // Anything else, such as an extensionless out/results, is created as a directory (no
        // change if it exists), so the attribute check reads an entry that is there.
        Directory.CreateDirectory(path);
        return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
    }
}
