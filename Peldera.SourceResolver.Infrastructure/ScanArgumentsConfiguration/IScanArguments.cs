/*
 * Describes the inputs for one scan: identifiers, tenant and storage, exclusions, dependency
 * filters, Gradle scopes, proxies, tool versions, timeout and per-project settings.
 * Newtonsoft.Json attributes mark the members that are left out of serialized output.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public interface IScanArguments
{
    /// <summary>
    /// This value MUST STAY the same, as Peldera.LocSca uses If to make sure only new top level scans get priority 
    /// PelderaSca expects this value to be the ScanId
    /// </summary>
    [JsonIgnore]
    public string InternalExecutionId { get; set; }

    /// <summary>
    /// Actual ProjectId 
    /// </summary>
    public Guid ProjectId { get; set; }

    /// <summary>
    /// Actual ScanId
    /// </summary>
    public Guid ScanId { get; set; }

    public string TenantId { get; set; }

    public string StoragePath { get; set; }

    public ScanFilePattern ExcludePatterns { get; set; }

    public bool IgnoreDevDependencies { get; set; }

    public bool IgnoreTestDependencies { get; set; }

    public bool ShouldResolveDependenciesLocally { get; set; }

    /// <summary>
    /// Keyed by string, with one string value per key.
    /// </summary>
    public IDictionary<string, string> EnvironmentVariables { get; set; }

    public bool ShouldUseHoistFlagWhenUseLerna { get; set; }

    public bool ShouldResolvePartialResults { get; set; }

    /// <summary>
    /// Maps a project-relative path to the PythonVersion chosen for that path.
    /// </summary>
    public IReadOnlyDictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; }

    /// <summary>
    /// Holds one extra argument string per DependencyType, since the dictionary key is the type.
    /// </summary>
    public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; }

    public ICollection<string> ExtractArchives { get; set; }

    /// <summary>
    /// Nullable, so code reading it must handle the case where no depth is set.
    /// </summary>
    public int? ExtractDepth { get; set; }

    public ICollection<string> GradleExcludedScopes { get; set; }

    public ICollection<string> GradleIncludedScopes { get; set; }

    public ICollection<string> GradleDevDependenciesScopes { get; set; }

    public ICollection<string> GradleModulesToIgnore { get; set; }

    public ICollection<string> GradlePluginDependenciesScopes { get; set; }

    public ICollection<string> GradleModulesToInclude { get; set; }

    /// <summary>
    /// At most one Proxy per ProxyType, because ProxyType is the dictionary key.
    /// </summary>
    public IDictionary<ProxyType, Proxy> Proxies { get; set; }

    public string PipDepTreeVersion  { get; set; }

    public string GraphvizVersion { get; set; }

    public string NugetCliPath { get; set; }

    public string IvyReportTarget { get; set; }

    public string IvyReportFilesDir { get; set; }

    public bool OverrideDefaultExcludePattern { get; set; }

    public Uri ProjectDownloadUrl { get; set; }

    /// <summary>
    /// Seconds, the same unit that ICancellationTokenProvider.SetScanCancellationToken takes for
    /// its timeout.
    /// </summary>
    public int ScanTimeoutInSeconds { get; set; }

    public bool UsingDeprecatedConfigurationIni { get; set; }

    public string NetRcPath { get; set; }

    /// <summary>
    /// in UTC
    /// </summary>
    public DateTime RequestTimestampUtc { get; set; }
    
    /// <summary>
    /// Each string key maps to a collection of patterns rather than a single one.
    /// </summary>
    public IDictionary<string, ICollection<string>> AdditionalManifestPatterns { get; set; }

    /// <summary>
    /// JsonIgnore keeps this flag out of JSON written from the arguments, and out of JSON read back
    /// into them.
    /// </summary>
    [JsonIgnore]
    public bool UsingSandbox { get; set; }
    
    public bool ParameterSanitization { get; set; }
    
    public bool UseQuickAnalysis { get; set; }
    
    public ProjectSettings ProjectSettings { get; set; }
    
    public bool ReplaceWorkerProjectDownloadEnabled { get; set; }
}
