/*
 * Reads Dockerfiles and extracts ARG instructions that carry a default value, producing one
 * name-to-value map per relative path. ARG lines without "=" do not match and are ignored.
 */
using static ImageResolver.BusinessLogic.Constants;
using ImageResolver.BusinessLogic.FileSystem;
using System.Text.RegularExpressions;

namespace ImageResolver.BusinessLogic.BuildArguments;

public sealed class BuildArgumentsDockerfileCollector
{
    private readonly IFileSystem _fileSystem;

    private readonly Regex _argInstructionMatcher;

    //Pattern to match Dockerfile arg instructions (https://docs.docker.com/engine/reference/builder/#arg)
    private const string ArgInstructionPattern = @"^ARG\s+(?<key>\w+)\s*=\s*(?<value>.+)$";
        
    public BuildArgumentsDockerfileCollector(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        _argInstructionMatcher = new Regex(ArgInstructionPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
    
    public IDictionary<string,IDictionary<string,string>> CollectArguments(string basePath ,IEnumerable<string> relativePaths)
    {
        // Duplicate relative paths make ToDictionary throw.
        return relativePaths.ToDictionary(relativePath => relativePath, a => GetValueOfCollectedArguments(basePath, a));
    }

    private IDictionary<string,string> GetValueOfCollectedArguments(string basePath, string relativePath)
    {
        // A path whose combined form does not match the container scan pattern gets an empty map
        // and is not read.
        if (!ContainerScanFilePattern.IsMatchingAnyPattern(Path.Combine(basePath, relativePath)))
            return new Dictionary<string, string>();

        // Blocks on the asynchronous read, and a failed read surfaces wrapped in an
        // AggregateException.
        var lines = _fileSystem.ReadAllLinesAsync(Path.Combine(basePath, relativePath)).Result;

        return lines.
            Select(line => _argInstructionMatcher.Match(line)).
            Where(match => match.Success).
            GroupBy(match => match.Groups["key"].Value).
            ToDictionary(group => group.Key, group => group.Last().Groups["value"].Value);
    }
}
