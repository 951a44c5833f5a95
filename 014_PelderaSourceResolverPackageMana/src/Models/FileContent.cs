/*
 * Settable pair of a file's raw bytes and its name.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models {
    public sealed class FileContent {
        public byte[] Content { get; set; }
        public string Name { get; set; }
    }
}
