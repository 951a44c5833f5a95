/*
 * Declares the per-scan settings contract and a holder for it. IScanArgumentsProvider pairs a
 * setter with a getter, so one component can store an IScanArguments and others read it back. The
 * settings cover identity, exclusions, dependency options, archive extraction, Gradle scopes,
 * proxies, tool paths and feature switches. Newtonsoft.Json attributes on the members shape how
 * the settings serialize.
 */
using Newtonsoft.Json;
using Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    public interface IScanArgumentsProvider
    {
        void SetScanArguments(IScanArguments scanArguments);
        IScanArguments GetScanArguments();
    }

    /// <summary>
    /// V2 and V3 are the only values accepted by the path-to-version mapping below.
    /// </summary>
    public enum PythonVersion
    {
        V2,
        V3,
    }

    public interface IScanArguments
    {
        Guid ScanId { get; set; }
        string TenantId { get; set; }
        ScanFilePattern ExcludePatterns { get; set; }
        bool IgnoreDevDependencies { get; set; }
        bool ShouldResolveDependenciesLocally { get; set; }
        string NpmPartialResultsFallbackScriptPath { get; set; }
        IDictionary<string, string> EnvironmentVariables { get; set; }
        bool ShouldUseHoistFlagWhenUseLerna { get; set; }
        bool ShouldResolvePartialResults { get; set; }
        /// <summary>
        /// Keys are project-relative paths; each maps to the Python major version used for that
        /// project.
        /// </summary>
        IReadOnlyDictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; }
        IDictionary<DependencyType, string> AdditionalScanArguments { get; set; }
        ICollection<string> ExtractArchives { get; set; }
        /// <summary>
        /// Nullable, so "no depth given" stays distinct from an explicit zero.
        /// </summary>
        int? ExtractDepth { get; set; }
        ICollection<string> GradleExcludedScopes { get; set; }
        ICollection<string> GradleIncludedScopes { get; set; }
        ICollection<string> GradleDevDependenciesScopes { get; set; }
        ICollection<string> GradleModulesToIgnore { get; set; }
        ICollection<string> GradlePluginDependenciesScopes { get; set; }
        ICollection<string> GradleModulesToInclude { get; set; }
        IDictionary<ProxyType, Proxy> Proxies { get; set; }
        string NugetCliPath { get; set; }
        /// <summary>
        /// Newtonsoft.Json skips this member, so it is absent from serialized arguments and keeps
        /// its default after deserializing.
        /// </summary>
        [JsonIgnore]
        bool ShouldUseNewTreeStructure { get; set; }
        bool EnableContainerScan { get; set; }
        bool EnableCache { get; set; }
    }
}
