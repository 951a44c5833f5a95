/*
 * Strips http and https scheme prefixes from URL strings.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager
{
    public static class Transformers
    {
        /// <summary>
        /// Replaces every occurrence, not only a leading one.
        /// </summary>
        public static string RemoveUrlProtocol(string url) => url.Replace("http://", "").Replace("https://", "");
    }
}
