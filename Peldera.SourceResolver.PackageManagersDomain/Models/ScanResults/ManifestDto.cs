/*
 * Flattens a dependency resolution result for scan reporting. It carries the manifest path, the
 * module type and status as strings, a message and a dependency count, all set through the
 * constructor.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults;

public sealed class ManifestDto {

    public ManifestDto(string manifestPath, string resolvingModuleType, string dependencyResolverStatus, string message, int dependenciesCount) {
        ManifestPath = manifestPath;
        ResolvingModuleType = resolvingModuleType;
        DependencyResolverStatus = dependencyResolverStatus;
        Message = message;
        DependenciesCount = dependenciesCount;
    }

    public string ManifestPath { get; set; }
    public string ResolvingModuleType { get; set; }
    public string DependencyResolverStatus { get; set; }
    public string Message { get; set; }
    public int DependenciesCount { get; set; }
}
