/*
 * Describes a git source from a lock file. FromLock moves the remote option to uri, and the
 * constructor keeps that uri along with a name and an optional version.
 */
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.BundlerSource
{
    public sealed class BundlerSourceGit : IBundlerSource
    {
        public string Uri;

        public BundlerSourceGit(IDictionary<string, IList<string>> options)
        {
            Uri = options.GetKeyOrDefault("uri");
            Name = options.GetKeyOrDefault("name") ?? GetNameFromUri(Uri);

            var version = options.GetKeyOrDefault("version");
            // Dashes mark prereleases, e.g. " 1.0.0-beta" becomes "1.0.0.pre.beta".
            Version = version != null ? new GemVersion(version.Trim().Replace("-", ".pre.")) : null;
        }

        private static string GetNameFromUri(string uri)
        {
            var segments = uri.Split('/');
            return segments[^1].Split('.')[0];
        }

        public static IBundlerSource FromLock(IDictionary<string, IList<string>> options)
        {
            var opts = options.RemoveKey("remote", out var remote);

            opts["uri"] = remote;

            return new BundlerSourceGit(opts);
        }

        public string? Name { get; set; }
        public GemVersion? Version { get; set; }
    }
}
