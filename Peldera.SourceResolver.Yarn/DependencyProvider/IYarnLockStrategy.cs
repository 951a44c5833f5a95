/*
 * Single entry point for parsing a lockfile without the caller choosing its format.
 */
namespace Peldera.SourceResolver.Yarn.DependencyProvider;

public interface IYarnLockStrategy
{
    Dictionary<string, YarnPackageLockDependency> ParseFile(string lockFilePath);
}
