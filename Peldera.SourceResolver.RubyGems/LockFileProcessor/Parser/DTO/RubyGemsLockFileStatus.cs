/*
 * Labels for lock-file sections, with Default as the zero value.
 */
namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO;

public enum RubyGemsLockFileStatus
{
    Default,
    Source,
    Dependency,
    BundledWith,
    Platform,
    Ruby
}
