/*
 * Gathers build arguments per settings file into one dictionary keyed by relative path, then
 * resolves the arguments that apply to a given manifest. CollectArguments passes the files
 * matching ContainerScanFilePattern to the Dockerfile collector. It passes those whose file name
 * matches BuildArgumentConfigurationFilePattern to the env collector, and adds every result to
 * _setOfArguments, which keeps growing across calls. GetBuildArguments keeps the files whose
 * directory is the manifest's directory or one of its ancestors. It orders them with
 * SettingsPathComparer and takes each key's value from the first file in that order.
 */
using static ImageResolver.BusinessLogic.Constants;
using ImageResolver.BusinessLogic.FileSystem;
using System.IO;
using System.Runtime.CompilerServices;

namespace ImageResolver.BusinessLogic.BuildArguments
{
    public sealed class BuildArgumentsCollector : IBuildArgumentsCollector
    {
        private readonly IFileSystem _fileSystem;

        private readonly IDictionary<string, IDictionary<string, string>> _setOfArguments;

        public BuildArgumentsCollector(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
            _setOfArguments = new Dictionary<string, IDictionary<string, string>>();
        }

        public IDictionary<string, IDictionary<string, string>> CollectArguments(string baseFolder, IList<string> settingsFiles)
        {
            var dockerfilePaths = settingsFiles.Where(ContainerScanFilePattern.IsMatchingAnyPattern).ToList();

            if (dockerfilePaths.Any())
            {
                // Dictionary.Add throws when a path is already present, whether from an earlier
                // call or from a path matching both patterns.
                new BuildArgumentsDockerfileCollector(_fileSystem)
                    .CollectArguments(baseFolder, dockerfilePaths)
                    .ToList()
                    .ForEach(_setOfArguments.Add);
            }

            var settingsPaths = settingsFiles.Where(relativePath => BuildArgumentConfigurationFilePattern.IsMatchingAnyPattern(Path.GetFileName(relativePath))).ToList();

            if (settingsPaths.Any())
            {
                new BuildArgumentsEnvCollector(_fileSystem)
                    .CollectArguments(baseFolder, settingsPaths)
                    .ToList()
                    .ForEach(_setOfArguments.Add);
            }

            return _setOfArguments;
        }

        public IDictionary<string,string> GetBuildArguments(string relativeManifestPath)
        {
            return MergeArgumentsByPriority(FilterAndSortFilesByRelevance(relativeManifestPath));
        }

        /// <summary>
        /// Counts collected files, not arguments, so a file that yielded an empty map still makes
        /// this true.
        /// </summary>
        public bool IsInitialized()
        {
            return _setOfArguments.Count > 0;
        }

        /// <summary>
        /// Returns the text before the last separator, or empty when there is none. With '/' as the
        /// separator, "a/b/Dockerfile" gives "a/b" and "a" gives "".
        /// </summary>
        private static string GetDirectory(string path)
        {
            if (!path.Contains(Path.DirectorySeparatorChar)) return string.Empty;

            return path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
        }

        private IEnumerable<string> FilterAndSortFilesByRelevance(string relativeManifestPath)
        {
            var directories = GetDirectoriesList(relativeManifestPath);

            // Directories are compared as exact strings against the ancestor chain of the
            // manifest.
            var filteredFiles = _setOfArguments.Keys.Where(argument => directories.Any(directory => directory == GetDirectory(argument))).ToList();

            var comparer = new SettingsPathComparer();

            var sortedFiles = new SortedSet<string>(comparer);

            foreach (var file in filteredFiles)
            {
                sortedFiles.Add(file);
            }

            return sortedFiles;
        }

        /// <summary>
        /// Yields the manifest's directory and then each parent, always ending with "" for the
        /// root. "a/b/Dockerfile" yields "a/b", "a", "".
        /// </summary>
        private static IEnumerable<string> GetDirectoriesList(string relativeManifestPath)
        {
            var parentDirectory = GetDirectory(relativeManifestPath);
            
            while (parentDirectory != string.Empty)
            {
                yield return parentDirectory;
                parentDirectory = GetDirectory(parentDirectory);
            }

            yield return string.Empty;
        }

        private IDictionary<string, string> MergeArgumentsByPriority(IEnumerable<string> sortedFilesRelativePath)
        {
            // GroupBy keeps source order within each group, so First() takes the value from the
            // highest-priority file in the sorted sequence.
            return sortedFilesRelativePath
                .SelectMany(path => _setOfArguments[path])
                .GroupBy(a => a.Key)
                .ToDictionary(group => group.Key, group => group.First().Value);
        }

        /// <summary>
        /// Orders settings files by priority, highest first. Other names sort before "Dockerfile",
        /// and among files with the same name the deeper directory comes first.
        /// </summary>
        private sealed class SettingsPathComparer : IComparer<string>
        {
            public int Compare(string? x, string? y)
            {
                if (x is null) return -1;
                if (y is null) return 1;

                var fileNameX = Path.GetFileName(x);
                var fileNameY = Path.GetFileName(y);

                // When exactly one side is a Dockerfile, the Dockerfile sorts after the other
                // file.
                if ((fileNameX == "Dockerfile") != (fileNameY == "Dockerfile"))
                {
                    return fileNameX == "Dockerfile" ? 1 : -1;
                }

                var directoryX = GetDirectory(x);
                var directoryY = GetDirectory(y);

                // ".env_cxsca-container-build-args" sorts before any different name, and ".env"
                // sorts after it. Two files with that same name fall through to the directory
                // comparison.
                switch (fileNameX)
                {
                    case ".env" when Path.GetFileName(y) == "Dockerfile":
                        return -1;
                    case ".env" when Path.GetFileName(y) == ".env_cxsca-container-build-args":
                        return 1;
                    case ".env_cxsca-container-build-args" when fileNameY == fileNameX:
                        break;
                    case ".env_cxsca-container-build-args":
                        return -1;
                }

                if (fileNameY == fileNameX)
                {
                    // Reverses ordinal order, so for the same name "a/b" sorts before its ancestor
                    // "a" because Compare("a/b", "a") is positive.
                    return -1 * string.Compare(directoryX, directoryY, StringComparison.Ordinal);
                }

                return string.Compare(fileNameX, fileNameY, StringComparison.Ordinal);
            }
        }
    }
}
