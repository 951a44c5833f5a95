/*
 * Contract that parses a layer path into a DistributionDto.
 */
namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public interface IDistributionFileParser
    {
        public DistributionDto ParseDistribution(string layerPath);
    }
}
