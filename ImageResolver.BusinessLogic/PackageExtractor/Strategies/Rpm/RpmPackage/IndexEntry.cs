/*
 * Pairs a parsed index record with the data bytes sliced for it and their count.
 */
namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage
{
    public class IndexEntry
    {
        public EntryInfo Info { get; set; }
        public int Length { get; set; }
        public byte[] Data { get; set; }
    }
}
