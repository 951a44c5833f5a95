/*
 * Contract that maps a layer path to a distribution string.
 */
namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public interface IDistributionExtractor
    {
        string GetDistribution(string layerPath);
    }
}
