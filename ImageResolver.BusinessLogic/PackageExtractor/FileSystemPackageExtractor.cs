/*
 * Runs every registered package resolver over one extracted layer archive and merges their results
 * into one list, logging how many packages each resolver found. Resolvers are deduplicated by
 * their ToString text when the extractor is built.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using ImageResolver.Domain;

namespace ImageResolver.BusinessLogic.PackageExtractor;

public sealed class FileSystemPackageExtractor : IPackageExtractor
{
    private readonly IEnumerable<ILayerPackageResolver> _resolvers;
    private readonly IExtendedLogger _logger;

    public FileSystemPackageExtractor(IEnumerable<ILayerPackageResolver> resolvers, IExtendedLogger logger)
    {
        // DistinctBy keeps the first resolver for each ToString text, so two resolvers with equal
        // text run once. The query is lazy and is evaluated again on each enumeration.
        _resolvers = resolvers.DistinctBy(x => x.ToString());
        _logger = logger;
    }
    
    public IEnumerable<SystemPackageDto> GetPackages(string layerPath)
    {
        var layerName = Path.GetFileNameWithoutExtension(layerPath);

        var packages = new List<SystemPackageDto>();
        foreach (var resolver in _resolvers)
        {
            var resolverPackages = resolver.ResolvePackages(layerPath);
            _logger.Info($"Found {resolverPackages.Count()} packages for layer {layerName} with {resolver}");

            packages.AddRange(resolverPackages);
        }
        return packages;
    }
}
