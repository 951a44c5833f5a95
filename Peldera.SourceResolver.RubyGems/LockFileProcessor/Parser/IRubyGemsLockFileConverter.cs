/*
 * Contract for filling a dependency resolution service from a lock file parser, given a
 * development flag.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser
{
    public interface IRubyGemsLockFileConverter
    {
        void FillDependencies(IRubyGemsLockFileParser parser, IDependencyResolutionService resolutionService, bool isDevelopment);
    }
}
