/*
 * Contract for extracting distributions from each stage's layers while taking already-cached
 * layers into account. It can then derive by-image results from the per-layer distribution map.
 */
using Peldera.SourceResolver.Docker.LayerDownloader;

namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public interface IDistributionExtractorStep
    {
        public IDictionary<string, string> ExtractDistributions(
            IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
            ICollection<string> layersFromCache);

        public IDictionary<string, string> ExtractDistributionByImage(
            IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
            IDictionary<string, string> distributionsForAllLayers);
    }
}
