/*
 * Holds version text unparsed; it may be empty or a constraint like "~> 7.0".
 */
namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO
{
    public sealed class GemVersion
    {
        public string Version { get; }

        public GemVersion(string version)
        {
            Version = version;
        }
    }
}
