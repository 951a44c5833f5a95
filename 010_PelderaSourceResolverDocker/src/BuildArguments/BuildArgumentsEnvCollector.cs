/*
 * Parses env-style files with DotNetEnv into one name → value map per relative path. Only the two
 * exact file names listed in _validFileName are read; any other path maps to an empty dictionary.
 */
using DotNetEnv;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.BuildArguments;

public sealed class BuildArgumentsEnvCollector
{
    private readonly IFileSystem _fileSystem;
    private readonly string[] _validFileName;
    
    public BuildArgumentsEnvCollector(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        _validFileName = new[]
        {
            ".env",
            ".env_dormevia-container-build-args",
        };
    }
    public IDictionary<string, IDictionary<string, string>> CollectArguments(string basePath, IEnumerable<string> relativePaths)
    {
        return relativePaths.ToDictionary(path => path,
            path => GetValueOfCollectedArguments(basePath,path));
    }

    private IDictionary<string, string> GetValueOfCollectedArguments(string basePath, string relativePath)
    {
        if (!_validFileName.Contains(Path.GetFileName(relativePath)))
        {
            return new Dictionary<string, string>();
        }

        // Blocks on the read through `.Result`. If a name repeats in the parsed entries, the last
        // value wins.
        return _fileSystem.ReadFileAsync(Path.Combine(basePath, relativePath)).ContinueWith(fileContent =>
            Env.LoadContents(fileContent.Result).GroupBy(entryKey => entryKey.Key)
                .ToDictionary(entry => entry.Key, entry => entry.Last().Value)).Result;
    }
}
