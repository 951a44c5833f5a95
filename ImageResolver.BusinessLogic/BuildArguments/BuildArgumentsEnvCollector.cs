/*
 * Parses env-style settings files with DotNetEnv into one name-to-value map per relative path.
 * Only the two names listed in _validFileName are read, and any other path gets an empty map. Each
 * read blocks until the asynchronous file read completes.
 */
using ImageResolver.BusinessLogic.FileSystem;
using DotNetEnv;
using System.Runtime.CompilerServices;
using System.Runtime;

namespace ImageResolver.BusinessLogic.BuildArguments;
    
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
            ".env_cxsca-container-build-args"
        };
    }

    public IDictionary<string,IDictionary<string,string>> CollectArguments(string basePath, IEnumerable<string> relativePaths)
    {
        // Duplicate relative paths make ToDictionary throw.
        return relativePaths.ToDictionary(path => path, path => GetValueOfCollectedArguments(basePath, path));
    }

    private IDictionary<string,string> GetValueOfCollectedArguments(string basePath, string relativePath)
    {
        if (!_validFileName.Contains(Path.GetFileName(relativePath)))
        {
            return new Dictionary<string,string>();
        }
            
        var fileContent = _fileSystem.ReadFileAsync(Path.Combine(basePath, relativePath));
        return fileContent.ContinueWith(
            fileContent => DotNetEnv.Env.LoadContents(fileContent.Result, new LoadOptions(false, true, true))
                                                .GroupBy(entryKey => entryKey.Key)
                                                .ToDictionary(entry => entry.Key,
                                                                entry => entry.Last().Value)).Result;
    } 
}
