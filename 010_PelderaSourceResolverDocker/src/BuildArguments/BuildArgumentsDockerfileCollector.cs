/*
 * Reads each given Dockerfile and extracts ARG instructions that carry a default value, returning
 * one name → value map per relative path.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.BuildArguments;

public sealed class BuildArgumentsDockerfileCollector
{
    private readonly IFileSystem _fileSystem;
    private readonly Regex _argInstructionMatcher;
    
    /// <summary>
    /// The line must start with ARG (any case) and use "name=value". ARG without "=" and indented
    /// lines do not match. The value is everything after "=" to the end of the line, taken
    /// verbatim.
    /// </summary>
    private const string ArgInstructionPattern = "^ARG\\s+(?<key>\\w+)\\s*=\\s*(?<value>.+)$";
    
    public BuildArgumentsDockerfileCollector(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        _argInstructionMatcher = new Regex(ArgInstructionPattern,
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    public IDictionary<string, IDictionary<string, string>> CollectArguments(string basePath, IEnumerable<string> relativePaths)
    {
        return relativePaths.ToDictionary(relativePath => relativePath,
            relativePath => GetValueOfCollectedArguments(basePath, relativePath));
    }

    private IDictionary<string, string> GetValueOfCollectedArguments(string basePath, string relativePath)
    {
        // The check and the read below both use the combined full path.
        if (!Constants.ContainerScanFilePattern.IsMatchingAnyPattern(Path.Combine(basePath, relativePath)))
        {
            // A path that fails the pattern check still gets an entry, mapped to an empty map.
            return new Dictionary<string, string>();
        }

        // `.Result` blocks until the file is read. When a name repeats, the last ARG wins, e.g.
        // "ARG V=1" then "ARG V=2" gives V=2.
        return _fileSystem.ReadAllLinesAsync(Path.Combine(basePath, relativePath)).Result
            .Select(line => _argInstructionMatcher.Match(line))
            .Where(match => match.Success)
            .GroupBy(match => match.Groups["key"].Value)
            .ToDictionary(group => group.Key, group => group.Last().Groups["value"].Value);
    }
}
