/*
 * Central list of metric name strings for timing, error, count, delta-scan and
 * execution-environment metrics. Several constant names differ from the strings they send:
 * ProjectScanTime sends "ScanTime" and ElapsedTimeToInitialize sends
 * "ElapsedTimeStartingPackageManagerContainer", so search dashboards by the value. Changing a
 * value starts a new metric series under the new string. The ScanTimeToStart metric sent by
 * ProjectCodeDownloader is a literal there and is not listed here.
 */
namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public static class MetricNames
{
    public const string ProjectScanTime = "ScanTime";
    public const string FolderAnalyzerTime = "FolderAnalyzer";
    public const string DeltaScanAnalyzerExecutionTime = "DeltaScanAnalyzerExecutionTime";
    public const string ResolveOptionsAnalyzerTime = "DependencyResolveOptionsAnalyzer";
    public const string PackageManagerResolveOptionsAnalyzerTime = "ResolveOptionsAnalyzerPM";
    public const string DependencyResolverTime = "DependencyResolver";
    /// <summary>
    /// Error counters; PackageManagerError sends "ErrorInPM".
    /// </summary>
    public const string TimeoutError = "TimeoutError";
    public const string GeneralError = "GeneralError";
    public const string PackageManagerError = "ErrorInPM";
    public const string ManifestFileResolverStatus = "ManifestFileResolverStatus";
    public const string ManifestFilesFound = "ManifestFilesFound";
    public const string ManifestFilesIgnored = "ManifestFilesIgnored";
    public const string ManifestFilesWithResults = "ManifestFilesWithResults";
    public const string ManifestFilesWithoutResults = "ManifestFilesWithoutResults";
    /// <summary>
    /// Dependency counts; the "Deps" abbreviation appears only in the values, not in the constant
    /// names.
    /// </summary>
    public const string DependenciesFound = "DepsFound";
    public const string DirectDependenciesFromManifestFile = "DirectDepsFromManifestFile";
    public const string TransitiveDependenciesFromManifestFile = "TransitiveDepsFromManifestFile";
    public const string DependenciesFromManifestFile = "DepsFromManifestFile";
    public const string DevDependenciesFromManifestFile = "DevDepsFromManifestFile";
    public const string PluginDependenciesFromManifestFile = "PluginDepsFromManifestFile";
    public const string TestDependenciesFromManifestFile = "TestDepsFromManifestFile";
    public const string PrivateDependenciesFromManifestFile = "PrivateDepsFromManifestFile";
    public const string ExpectedExecutionTime = "ExpectedExecutionTime";
    public const string ElapsedTimeToInitialize = "ElapsedTimeStartingPackageManagerContainer";
    public const string DeltaScan = "DeltaScan";
    public const string DeltaScanElapsedTime = "DeltaScanElapsedTime";
    public const string DeltaScanPackageManager = "DeltaScanPackageManager";
    public const string DeltaScanPackageManagerElapsedTime = "DeltaScanPackageManagerElapsedTime";
    public const string ExecutionEnvironment = "ExecutionEnvironment";
}
