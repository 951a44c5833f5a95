/*
 * A data holder for one RPM package; Size and Epoch are nullable so they can stay unset when a
 * value is absent.
 */
namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage
{
    public class PackageInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Release { get; set; }
        public int? Size { get; set; }
        public string Arch { get; set; }
        public int? Epoch { get; set; }
    }
}
