/*
 * Runs every registered layer resolver over one layer archive and concatenates their package lists
 * into one result.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Docker.PackageExtractor;

public sealed class FileSystemPackageExtractor : IPackageExtractor
{
    private readonly IEnumerable<ILayerPackageResolver> _resolvers;
    private readonly IExtendedLogger _logger;

    public FileSystemPackageExtractor(IEnumerable<ILayerPackageResolver> resolvers, IExtendedLogger logger)
    {
        // ToString of an AbstractResolver is its type name, so a resolver type registered twice
        // runs only once.
        _resolvers = resolvers.DistinctBy(x => x.ToString());
        _logger = logger;
    }

    public IEnumerable<SystemPackageDto> GetPackages(string layerPath)
    {
        // Used only for logging: the file name without extension, so /x/abc123.tar gives abc123.
        var layerId = Path.GetFileNameWithoutExtension(layerPath);
        var packages = new List<SystemPackageDto>();
        foreach (var resolver in _resolvers)
        {
            var retrievedPackages = resolver.ResolvePackages(layerPath);
            _logger.Info($"Found {retrievedPackages.Count()} packages for layer {layerId} with {resolver}");
            packages.AddRange(retrievedPackages);
        }

        return packages;
    }
}
