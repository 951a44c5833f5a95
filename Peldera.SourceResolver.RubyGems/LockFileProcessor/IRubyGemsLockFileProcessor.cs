/*
 * Contract for reading the lock file at lockFilePath and feeding its dependencies into the given
 * resolution service, marked as development or not.
 */
namespace Peldera.SourceResolver.RubyGems.LockFileProcessor
{
    using System.IO.Abstractions;
    using System.Threading.Tasks;
    using PackageManagersDomain.NewTreeBuilder;

    public interface IRubyGemsLockFileProcessor
    {
        Task ProcessLockFile(IDependencyResolutionService resolutionService,
            string lockFilePath, bool isDevelopment);
    }
}
