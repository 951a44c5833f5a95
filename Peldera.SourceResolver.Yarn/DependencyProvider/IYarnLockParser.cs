/*
 * Reader for one lockfile format, where ValidateFile tells whether ParseFile can read that path.
 */
namespace Peldera.SourceResolver.Yarn.DependencyProvider;

public interface IYarnLockParser
{
    Dictionary<string, YarnPackageLockDependency> ParseFile(string lockFilePath);

    bool ValidateFile(string lockFilePath);
}
