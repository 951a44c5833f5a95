/*
 * Describes a plugin source from a lock file. FromLock renames the remote option to uri before
 * construction, but the constructor reads only name and version, wrapping a non-null version in
 * GemVersion, so the uri is not stored.
 */
namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.BundlerSource
{
    using System.Collections.Generic;
    using DTO;

    public sealed class BundlerPlugin : IBundlerSource
    {
        public string? Name { get; set; }
        public GemVersion? Version { get; set; }

        public BundlerPlugin(IDictionary<string, IList<string>> options)
        {
            Name = options.GetKeyOrDefault("name");

            var version = options.GetKeyOrDefault("version");

            if (version != null)
                Version = new GemVersion(version);
        }

        public static IBundlerSource FromLock(IDictionary<string, IList<string>> options)
        {
            var opts = options.RemoveKey("remote", out var remote);

            opts["uri"] = remote;

            return new BundlerPlugin(opts);
        }
    }
}
