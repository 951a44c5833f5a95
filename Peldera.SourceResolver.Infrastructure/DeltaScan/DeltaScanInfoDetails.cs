/*
 * Describes one delta-scan candidate: a cache key, two delta flags, the reference scan's id and
 * elapsed time, and whether package versions are fixed. A new instance starts with empty, false or
 * zero values.
 */
namespace Peldera.SourceResolver.Infrastructure.DeltaScan
{
    public sealed class DeltaScanInfoDetails
    {
        public string CacheKey { get; set; }
        public bool PotentialDeltaScan { get; set; }
        public bool DeltaScan { get; set; }
        public Guid ReferenceScanId { get; set; }
        public bool FixedPackagesVersions { get; set; }
        public double ReferenceScanElapsedTime { get; set; }
        public DeltaScanInfoDetails()
        {
            CacheKey = string.Empty;
            PotentialDeltaScan = false;
            DeltaScan = false;
            ReferenceScanId = Guid.Empty;
            FixedPackagesVersions = false;
            ReferenceScanElapsedTime = 0;
        }
    }
}
