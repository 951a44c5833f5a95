/*
 * Gathers build-argument name/value pairs from Dockerfile ARG lines and from env-style files into
 * one shared map keyed by relative file path. For a manifest path it then merges arguments from
 * files in the manifest's folder and each ancestor folder, ordered by SettingsPathComparer so the
 * first value per name wins. CollectArguments must run before GetBuildArguments. Results
 * accumulate across calls, so collecting a path already present throws ArgumentException from
 * Dictionary.Add.
 */
using System.IO;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.BuildArguments;

public sealed class BuildArgumentsCollector : IBuildArgumentsCollector
{
    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// Relative file path → (argument name → value). A file with no arguments still gets a key,
    /// mapped to an empty dictionary.
    /// </summary>
    private readonly IDictionary<string, IDictionary<string, string>> _setOfArguments;

    public BuildArgumentsCollector(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        _setOfArguments = new Dictionary<string, IDictionary<string, string>>();
    }

    public IDictionary<string, IDictionary<string, string>> CollectArguments(string baseFolder, IEnumerable<string> settingsFiles)
    {
        // Dockerfile-like entries are matched on the whole relative path, while the configuration
        // files below are matched on the file name only.
        var listOfDockerfiles = settingsFiles.Where(Constants.ContainerScanFilePattern.IsMatchingAnyPattern).ToList();
        if (listOfDockerfiles.Any())
        {
            var collectedDockerfiles = new BuildArgumentsDockerfileCollector(_fileSystem)
                .CollectArguments(baseFolder, listOfDockerfiles);
            // Dictionary.Add throws ArgumentException if the same relative path was already
            // collected.
            collectedDockerfiles.ToList().ForEach(_setOfArguments.Add);
        }

        var listOfBuildArgumentConfigurationFiles = settingsFiles
            .Where(relativePath => Constants.BuildArgumentConfigurationFilePattern.IsMatchingAnyPattern(Path.GetFileName(relativePath))).ToList();

        if (listOfBuildArgumentConfigurationFiles.Any())
        {
            var collectedBuildArgumentEnvFile = new BuildArgumentsEnvCollector(_fileSystem)
                .CollectArguments(baseFolder, listOfBuildArgumentConfigurationFiles);
            collectedBuildArgumentEnvFile.ToList().ForEach(_setOfArguments.Add);
        }

        return _setOfArguments;
    }
    
    /// <summary>
    /// Example with '/' as separator: manifest "a/b/Dockerfile" searches folders "a/b", "a" and "",
    /// sorts the matching files, and keeps the first value found for each name.
    /// </summary>
    public IDictionary<string, string> GetBuildArguments(string relativeManifestPath) => MergeArgumentsByPriority(FilterAndSortFilesByRelevance(relativeManifestPath));

    /// <summary>
    /// True once any file has been collected, even if none of the files held arguments.
    /// </summary>
    public bool IsInitialized() => _setOfArguments.Count > 0;

    /// <summary>
    /// Returns everything before the last platform separator, e.g. "a/b/c" → "a/b". A path with no
    /// separator yields "", which stands for the base folder.
    /// </summary>
    private static string GetDirectory(string path)
    {
        if (!path.Contains(Path.DirectorySeparatorChar))
        {
            return string.Empty;
        }

        return path.Substring(0,path.LastIndexOf(Path.DirectorySeparatorChar));
    }

    private IEnumerable<string> FilterAndSortFilesByRelevance(string relativeManifestPath)
    {
        IEnumerable<string> directories = GetDirectoriesList(relativeManifestPath);

        // Orders the matching files so that the merge step sees the highest-priority file first.
        var sortedFilesByRelevance = new SortedSet<string>(new SettingsPathComparer());
        
        // A file is kept only if its folder equals the manifest's folder or one of its ancestors
        // exactly; sibling and child folders are excluded.
        _setOfArguments.Keys.Where(argument => directories.Any(directory => directory == GetDirectory(argument)))
            .ToList()
            .ForEach(file => sortedFilesByRelevance.Add(file));

        return sortedFilesByRelevance;
    }

    /// <summary>
    /// Lazily yields from the nearest folder upward and always ends with "" for the base folder,
    /// e.g. "a/b/Dockerfile" → "a/b", "a", "".
    /// </summary>
    private static IEnumerable<string> GetDirectoriesList(string relativeManifestPath)
    {
        var currentDirectory = GetDirectory(relativeManifestPath);
        
        while (currentDirectory != string.Empty)
        {
            yield return currentDirectory;
            currentDirectory = GetDirectory(currentDirectory);
        }

        yield return string.Empty;
    }

    /// <summary>
    /// GroupBy keeps the order of first occurrence, so First() takes the value from the
    /// highest-priority file. Example: if ".env" in "a" sets X=1 and the Dockerfile in "a/b" sets
    /// X=2, ".env" sorts first and X=1.
    /// </summary>
    private IDictionary<string, string> MergeArgumentsByPriority(IEnumerable<string> sortedFilesRelativePath) =>
        sortedFilesRelativePath.SelectMany(path => _setOfArguments[path])
            .GroupBy(argument => argument.Key)
            .ToDictionary(group => group.Key, group => group.First().Value);

    /// <summary>
    /// Orders candidate files by priority: ".env_dormevia-container-build-args" first, then ".env",
    /// with Dockerfile always last; same-name files sort with the deeper folder first.
    /// </summary>
    private sealed class SettingsPathComparer: IComparer<string>
    {
        /// <summary>
        /// A negative result means x has higher priority than y.
        /// </summary>
        public int Compare(string x, string y)
        {
            if(x == null)
            {
                // A null x sorts before everything.
                return -1;
            }

            if(y == null)
            {
                return 1;
            }

            var xFileName = Path.GetFileName(x);
            var yFileName = Path.GetFileName(y);

            // Any comparison between a Dockerfile and a different file name ends here, placing the
            // Dockerfile after the other file.
            if(xFileName != yFileName && (xFileName == "Dockerfile" || yFileName == "Dockerfile"))
            {
                // When both files are Dockerfiles this is skipped, so their folders are
                // compared below.
                return xFileName == "Dockerfile" ? 1 : -1;
            }

            var xDirectory = GetDirectory(x);
            var yDirectory = GetDirectory(y);

            switch (xFileName)
            {
                case ".env" when Path.GetFileName(y) == "Dockerfile":
                    return -1;
                // ".env" ranks below the build-args env file.
                case ".env" when Path.GetFileName(y) == ".env_dormevia-container-build-args":
                    return 1;
                case ".env_dormevia-container-build-args" when yFileName == xFileName:
                    break;
                // The build-args env file outranks every other file name.
                case ".env_dormevia-container-build-args":
                    return -1;
            }

            // For the same file name, the negated ordinal folder comparison puts "a/b" before "a",
            // because the longer path compares greater. Other name pairs fall back to ordinal name
            // order.
            return yFileName == xFileName
                ? -string.Compare(xDirectory, yDirectory, StringComparison.Ordinal)
                : string.Compare(xFileName, yFileName, StringComparison.Ordinal);
        }
    }
}
