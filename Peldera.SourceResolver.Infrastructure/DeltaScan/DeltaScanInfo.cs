/*
 * Holds the delta-scan state for one scan. It carries the tenant, project and scan identifiers, an
 * enable flag and a TTL, one details record, and a details record for each package-manager key.
 * Empty returns a new instance on every read, so callers can change it without affecting anyone
 * else.
 */
namespace Peldera.SourceResolver.Infrastructure.DeltaScan
{
    public sealed class DeltaScanInfo
    {
        public string TenantId { get; set; }
        public string ProjectId { get; set; }
        public string ScanId { get; set; }
        public bool DeltaScanEnable { get; set; }
        public int DeltaScanTtl { get; set; }
        public DeltaScanInfoDetails DeltaScanInfoDetails { get; set; }
        /// <summary>
        /// Keys use the default string comparer, so lookups are ordinal and case-sensitive.
        /// </summary>
        public IDictionary<string, DeltaScanInfoDetails> PackageManagersDeltaScanInfoDetails { get; set; }
        public DeltaScanInfo()
        {
            TenantId = string.Empty;
            ProjectId = string.Empty;
            ScanId = string.Empty;
            DeltaScanEnable = false;
            DeltaScanTtl = 0;
            DeltaScanInfoDetails = new DeltaScanInfoDetails();
            PackageManagersDeltaScanInfoDetails = new Dictionary<string, DeltaScanInfoDetails>();
        }
        public static DeltaScanInfo Empty => new DeltaScanInfo();
    }
}
