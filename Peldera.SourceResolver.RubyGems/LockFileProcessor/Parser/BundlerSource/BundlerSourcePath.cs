/*
 * Describes a local path source from a lock file. FromLock stores the remote option under path,
 * but the constructor reads only name and version, so neither path nor remote is kept; a non-null
 * version becomes a GemVersion.
 */
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.BundlerSource
{
    public sealed class BundlerSourcePath : IBundlerSource
    {
        public BundlerSourcePath(IDictionary<string, IList<string>> options)
        {
            Name = options.GetKeyOrDefault("name");

            var version = options.GetKeyOrDefault("version");

            if (version != null)
                Version = new GemVersion(version);
        }

        public static IBundlerSource FromLock(IDictionary<string, IList<string>> options)
        {
            var opts = options.RemoveKey("remote", out var remote);

            opts["path"] = remote;
            return new BundlerSourcePath(opts);
        }

        public string? Name { get; set; }
        public GemVersion? Version { get; set; }
    }
}
