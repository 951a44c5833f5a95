/*
 * Carries no data; the parser adds one per platform line, recording a count.
 */
namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO
{
    public sealed class GemPlatform
    {
        public GemPlatform()
        {
        }
    }
}
