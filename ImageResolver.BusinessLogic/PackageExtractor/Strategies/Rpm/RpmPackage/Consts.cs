/*
 * Holds the byte size of one RPM header index record, made of four 4-byte fields.
 */
namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage
{
    public class Consts
    {
        public const int EntryInfroSize = 16;
    }
}
