/*
 * One gem from a lock file: a name, an optional version, the source it came from and its nested
 * dependencies. Identifier turns a null name into an empty string for sorting and duplicate
 * checks.
 */
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.BundlerSource;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO
{
    public sealed class GemDependency
    {
        public readonly IList<GemDependency> Dependencies;

        public IBundlerSource? Source { get; internal set; }

        public string Name { get; }
        public GemVersion? Version { get; }

        public string Identifier => Name ?? "";

        public GemDependency(string name, GemVersion? version, IBundlerSource? source = null)
        {
            Dependencies = new List<GemDependency>();
            Name = name;
            Version = version;
            Source = source;
        }
    }
}
