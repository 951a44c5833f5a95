namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage
{
    public class EntryInfo
    {
        public int Tag { get; set; }
        public uint Type { get; set; } // Values from RpmTagsType
        public int Offset { get; set; }
        public uint Count { get; set; } // Relevant for certain types like STRING_ARRAY
    }
}
