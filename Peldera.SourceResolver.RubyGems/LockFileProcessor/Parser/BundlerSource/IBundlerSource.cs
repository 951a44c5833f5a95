/*
 * Contract for a Bundler lock-file source entry, exposing a settable gem name and version.
 */
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.BundlerSource
{
    public interface IBundlerSource
    {
        string Name { get; set; }
        GemVersion Version { get; set; }
    }
}
