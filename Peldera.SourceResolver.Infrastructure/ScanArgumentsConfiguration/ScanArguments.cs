/*
 * Carries the settings for one scan as a mutable, JSON-serializable object, with defaults set so a
 * freshly built instance is usable without further setup. Most collections start empty rather than
 * null; ExtractArchives and the Gradle scope and module lists stay null until set, as do several
 * tool paths and versions. Members marked JsonIgnore, namely the execution ID and the sandbox and
 * sanitization flags, are left out of serialized output.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public sealed class ScanArguments : IScanArguments
{
    [JsonIgnore]
    private string? _internalExecutionId;

    /// <summary>
    /// Generated on the first read when unset or empty, then kept, so repeated reads return the
    /// same ID; assigning null or an empty string makes the next read generate a new one.
    /// </summary>
    [JsonIgnore]
    public string InternalExecutionId
    {
        get
        {
            if (_internalExecutionId.IsNullOrEmpty())
            {
                _internalExecutionId = InternalExecutionIdGenerator.GenerateInternalExecutionId();
            }

            return _internalExecutionId!;
        }
        set => _internalExecutionId = value;
    }

    /// <summary>
    /// Each instance gets its own random GUID unless a value is assigned.
    /// </summary>
    public Guid ScanId { get; set; } = Guid.NewGuid();

    public Guid ProjectId { get; set; } = Guid.NewGuid();

    public string TenantId { get; set; } = "0";

    public Uri? ProjectDownloadUrl { get; set; }

    public ScanFilePattern ExcludePatterns { get; set; } = new();

    public string? StoragePath { get; set; }

    /// <summary>
    /// One of three flags here that default to true; every other boolean starts false.
    /// </summary>
    public bool ShouldResolveDependenciesLocally { get; set; } = true;

    public bool IgnoreDevDependencies { get; set; }

    public bool IgnoreTestDependencies { get; set; }

    public ICollection<string>? ExtractArchives { get; set; }

    public int? ExtractDepth { get; set; }

    public ICollection<string>? GradleExcludedScopes { get; set; }

    public ICollection<string>? GradleIncludedScopes { get; set; }

    public ICollection<string>? GradleDevDependenciesScopes { get; set; }

    public ICollection<string>? GradleModulesToIgnore { get; set; }

    public ICollection<string>? GradleModulesToInclude { get; set; }

    public ICollection<string>? GradlePluginDependenciesScopes { get; set; }

    public IDictionary<string, string?> EnvironmentVariables { get; set; } = new Dictionary<string, string?>();

    public string? PipDepTreeVersion { get; set; }

    public string? GraphvizVersion { get; set; }

    public string? NugetCliPath { get; set; }

    public string? IvyReportTarget { get; set; }

    public string? IvyReportFilesDir { get; set; }

    public bool OverrideDefaultExcludePattern { get; set; }

    /// <summary>
    /// Defaults to zero; if it is passed to SetScanCancellationToken, zero means no timeout.
    /// </summary>
    public int ScanTimeoutInSeconds { get; set; }

    public bool ShouldUseHoistFlagWhenUseLerna { get; set; } = true;

    public bool ShouldResolvePartialResults { get; set; } = true;

    public bool UsingDeprecatedConfigurationIni { get; set; }

    /// <summary>
    /// Starts as an empty read-only map, so lookups work without a null check.
    /// </summary>
    public IReadOnlyDictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; } =
        new ReadOnlyDictionary<string, PythonVersion>(new Dictionary<string, PythonVersion>());

    public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; } =
        new Dictionary<DependencyType, string>();

    public string? NetRcPath { get; set; }

    public IDictionary<ProxyType, Proxy> Proxies { get; set; } = new Dictionary<ProxyType, Proxy>();

    public DateTime RequestTimestampUtc { get; set; }

    [JsonIgnore]
    public bool UsingSandbox { get; set; }

    [JsonIgnore]
    public bool ParameterSanitization { get; set; }

    public bool UseQuickAnalysis { get; set; }

    public bool ReplaceWorkerProjectDownloadEnabled { get; set; }

    public IDictionary<string, ICollection<string>>? AdditionalManifestPatterns { get; set; } =
        new Dictionary<string, ICollection<string>>();

    /// <summary>
    /// Starts from ProjectSettings.Empty, so the nested language versions are not null by default.
    /// </summary>
    public ProjectSettings ProjectSettings { get; set; } = ProjectSettings.Empty();
}
