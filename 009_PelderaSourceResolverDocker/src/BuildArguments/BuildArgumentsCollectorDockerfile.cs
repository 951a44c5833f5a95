/*
 * Reads each given Dockerfile and gathers its ARG instructions that have a default value, giving
 * one name/value dictionary per relative path. A path whose combined full path fails the container
 * scan pattern gets an empty dictionary.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.BuildArguments;

public sealed class BuildArgumentsCollectorDockerfile : IBuildArgumentsCollector
{
    private readonly IFileSystem _fileSystem;
    private readonly Regex _argInstructionMatcher;
    /// <summary>
    /// Matches only ARG lines with an "=" default, in any letter case: "ARG VERSION=1.2" gives
    /// VERSION→1.2, while a bare "ARG VERSION" is skipped.
    /// </summary>
    private const string ArgInstructionPattern = @"^ARG\s+(?<key>\w+)\s*=\s*(?<value>.+)$";
    
    public BuildArgumentsCollectorDockerfile(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        _argInstructionMatcher = new Regex(ArgInstructionPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
    
    public IDictionary<string, IDictionary<string, string>> CollectArguments(string basePath, IEnumerable<string> relativePaths)
    {
        // ToDictionary throws if the same relative path is listed twice.
        return relativePaths.ToDictionary(relativePath => relativePath, g => GetValueOfCollectedArguments(basePath, g));
    }

    private IDictionary<string, string> GetValueOfCollectedArguments(string basePath, string relativePath)
    {
        if (!Constants.ContainerScanFilePattern.IsMatchingAnyPattern(Path.Combine(basePath, relativePath)))
        {
            return new Dictionary<string, string>();
        }
        // Blocks on the async read through Result; when a name is declared more than once, the
        // last ARG line in the file wins.
        return _fileSystem.ReadAllLinesAsync(Path.Combine(basePath, relativePath)).Result
            .Select(line => _argInstructionMatcher.Match(line))
            .Where(match => match.Success)
            .GroupBy(match => match.Groups["key"].Value)
            .ToDictionary(group => group.Key, group => group.Last().Groups["value"].Value);
    }
}
