/*
 * Picks the first injected lockfile parser that accepts the file and hands the parsing to it.
 */
namespace Peldera.SourceResolver.Yarn.DependencyProvider;

public sealed class YarnLockStrategy : IYarnLockStrategy
{
    private readonly IEnumerable<IYarnLockParser> _yarnLockParser;

    public YarnLockStrategy(IEnumerable<IYarnLockParser> yarnLockParser)
    {
        _yarnLockParser = yarnLockParser;
    }

    public Dictionary<string, YarnPackageLockDependency> ParseFile(string lockFilePath)
    {
        // The order of the injected parsers matters: when several accept the same file, the
        // earliest one wins.
        var parser = _yarnLockParser
            .FirstOrDefault(a => a.ValidateFile(lockFilePath));
        if (parser != null)
        {
            return parser.ParseFile(lockFilePath);
        }

        // Reached when no parser accepts the file, including when none are registered.
        throw new Exception("yarn lockfile is in a non supported version");
    }
}
