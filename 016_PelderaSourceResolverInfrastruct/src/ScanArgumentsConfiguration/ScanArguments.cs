/*
 * Holds the settings for one scan, serialized with Newtonsoft.Json. By default there is a fresh
 * scan id, tenant "0", and local resolution, partial results, hoisting with Lerna, container scan
 * and cache all turned on. Exclusions, environment variables, Python version mapping, extra
 * arguments and proxies start as empty collections. The Gradle scope lists, archive list, extract
 * depth and tool paths stay null when unset, so readers must handle null for them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public sealed class ScanArguments : IScanArguments
{
    public Uri ProjectDownloadUrl { get; set; }

    /// <summary>
    /// A new Guid per instance, so two objects built without setting it never share a scan id; a
    /// deserialized value replaces the generated one.
    /// </summary>
    public Guid ScanId { get; set; } = Guid.NewGuid();

    public string TenantId { get; set; } = "0";

    public ScanFilePattern ExcludePatterns { get; set; } = new();

    public bool ShouldResolveDependenciesLocally { get; set; } = true;

    public bool IgnoreDevDependencies { get; set; }

    /// <summary>
    /// The user contexts' AdaptExecutionParams reads these values: they override the base
    /// environment and are themselves overridden by the caller's variables.
    /// </summary>
    public IDictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();

    public string NpmPartialResultsFallbackScriptPath { get; set; }

    public bool ShouldUseHoistFlagWhenUseLerna { get; set; } = true;

    public bool ShouldResolvePartialResults { get; set; } = true;

    public ICollection<string> ExtractArchives { get; set; }

    public IReadOnlyDictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; } =
        new ReadOnlyDictionary<string, PythonVersion>(new Dictionary<string, PythonVersion>());

    /// <summary>
    /// Nullable, so null means no depth was given, which is distinct from zero.
    /// </summary>
    public int? ExtractDepth { get; set; }

    public ICollection<string> GradleExcludedScopes { get; set; }

    public ICollection<string> GradleIncludedScopes { get; set; }

    public ICollection<string> GradleDevDependenciesScopes { get; set; }

    public ICollection<string> GradleModulesToIgnore { get; set; }

    public ICollection<string> GradleModulesToInclude { get; set; }

    public ICollection<string> GradlePluginDependenciesScopes { get; set; }

    public string NugetCliPath { get; set; }

    public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; } =
        new Dictionary<DependencyType, string>();

    public IDictionary<ProxyType, Proxy> Proxies { get; set; } = new Dictionary<ProxyType, Proxy>();

    public bool EnableContainerScan { get; set; } = true;

    public bool EnableCache { get; set; } = true;

    /// <summary>
    /// Excluded from JSON, so it is never written out and stays false after deserialization.
    /// </summary>
    [JsonIgnore]
    public bool ShouldUseNewTreeStructure { get; set; }
}
