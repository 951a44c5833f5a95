/*
 * Describes a gem-server source from a lock file. FromLock passes the options on unchanged; the
 * constructor keeps only name and version, and leaves Version null when the version is missing or
 * empty, unlike the plugin and path sources.
 */
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.BundlerSource
{
    public sealed class BundlerSourceGem : IBundlerSource
    {
        public string? Name { get; set; }
        public GemVersion? Version { get; set; }

        public BundlerSourceGem(IDictionary<string, IList<string>> options)
        {
            Name = options.GetKeyOrDefault("name");

            var version = options.GetKeyOrDefault("version");

            if (!string.IsNullOrEmpty(version))
                Version = new GemVersion(version);
        }

        public static IBundlerSource FromLock(IDictionary<string, IList<string>> options)
        {
            return new BundlerSourceGem(options);
        }
    }
}
