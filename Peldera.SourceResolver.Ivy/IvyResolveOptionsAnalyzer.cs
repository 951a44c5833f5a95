/*
 * Works out how each Ivy project in a scan is resolved, timing the work under the
 * "ResolveOptionsAnalyzerPM" metric. Scanned paths are split by file name into ivy.xml and
 * build.xml files, and every build.xml is registered for the Ivy dependency resolver. Each ivy.xml
 * is then paired with the first build.xml that sits in its directory, or whose basedir or
 * ivy:resolve file attribute points at that directory. Paired ivy.xml files get IvyResolveOptions
 * naming that build file and unpaired ones get nothing. All found files are then stored with
 * settings files, and configuration keys are paths with the base directory stripped.
 */
using System.IO.Abstractions;
using System.Xml;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.Ivy;

public sealed class IvyResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;
    private readonly CancellationTokenContext _cancellationToken;

    public IvyResolveOptionsAnalyzer(
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var additionalInfo = new Dictionary<string, string> { { "PackageManager", "Ivy" } };
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM",
            additionalInfo);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        List<string> buildFiles = [];
        List<string> ivyFiles = [];

        foreach (var relativeFilePath in relativeFilePaths)
        {
            // Matching is by file name only, so "a/b/ivy.xml" counts as well as a root-level one;
            // any other file is ignored here.
            if (_fileSystem.Path.GetFileName(relativeFilePath).EqualsIgnoreCase("ivy.xml"))
            {
                _logger.Debug($"Found ivy.xml file: {relativeFilePath}");
                ivyFiles.Add(relativeFilePath);
            }
            else if (_fileSystem.Path.GetFileName(relativeFilePath).EqualsIgnoreCase("build.xml"))
            {
                _logger.Debug($"Found build.xml file: {relativeFilePath}");
                buildFiles.Add(relativeFilePath);
                var key = RemoveBaseDirectory(baseDirectory, relativeFilePath);
                // Every build.xml gets its own entry keyed by its base-stripped path, whether or
                // not any ivy.xml is later paired with it.
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(
                    key,
                    new ResolveOptions(Infrastructure.DependencyType.Ivy, "IvyDependencyResolver"));
            }
        }

        // Pairing runs only after all paths are classified, so each ivy.xml sees every build.xml
        // regardless of input order.
        foreach (var ivyFileRelativePath in ivyFiles)
        {
            // Failures are caught per ivy.xml and logged as warnings, so one bad file does not
            // stop the rest from being configured.
            try
            {
                var (dependencyResolverConfigurationFileParentDirRelativePath, buildFileRelativePath) =
                    await RelateBuildFileToIvyFile(baseDirectory, ivyFileRelativePath, buildFiles);
                // An ivy.xml with no matching build.xml is left out of the configuration but is
                // still stored below.
                if (dependencyResolverConfigurationFileParentDirRelativePath is null ||
                    buildFileRelativePath is null)
                {
                    continue;
                }

                _logger.Debug($"build.xml file: {buildFileRelativePath} resolves " +
                              $"ivy.xml file: {ivyFileRelativePath}");
                var ivyFileRelativeParentDirectory = RemoveBaseDirectory(baseDirectory, dependencyResolverConfigurationFileParentDirRelativePath);
                var buildFileKey = RemoveBaseDirectory(baseDirectory, buildFileRelativePath);
                var ivyFileKey = RemoveBaseDirectory(baseDirectory, ivyFileRelativePath);

                var ivyResolveOptions = new IvyResolveOptions(buildFileKey, ivyFileRelativeParentDirectory);
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(ivyFileKey, ivyResolveOptions);
            }
            catch (Exception e)
            {
                _logger.Warning($"Fail to add {ivyFileRelativePath} to resolution", e);
            }
        }

        // Both lists are stored, paired or not, along with files matching the settings file
        // pattern.
        var filesToStore = ivyFiles.Concat(buildFiles);
        await _storeManifestFiles.Store(
            baseDirectory,
            _scanArguments,
            filesToStore,
            Constants.SettingsFilePattern);

        return dependencyResolutionConfiguration;
    }

    /// <summary>
    /// Removes every occurrence of baseDirectory, not only a leading one, then trims leading
    /// separators: base "/repo" and "/repo/app/build.xml" give "app/build.xml". string.Replace
    /// throws on an empty baseDirectory.
    /// </summary>
    private string RemoveBaseDirectory(string baseDirectory, string fullFilePath)
    {
        return fullFilePath.Replace(baseDirectory, string.Empty).TrimStart(_fileSystem.Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Build files are tried in list order and the first match wins. Each is checked first for a
    /// shared directory and then by parsing it, so a parsed match on an earlier build file beats a
    /// same-directory one later in the list. Returns two nulls when nothing matches.
    /// </summary>
    private async Task<(string? BuildFileRelativeParentDir, string? BuildFileRelativePath)>
        RelateBuildFileToIvyFile(
            string baseDirectory,
            string ivyFileRelativePath,
            ICollection<string> buildFilesRelativePaths)
    {
        var ivyFileRelativeParentDir = _fileSystem.Path.GetDirectoryName(ivyFileRelativePath) ?? string.Empty;
        foreach (var buildFileRelativePath in buildFilesRelativePaths)
        {
            var buildFileRelativeParentDir = _fileSystem.Path.GetDirectoryName(buildFileRelativePath) ?? string.Empty;
            // The comparison is ordinal and case-sensitive, and a root-level file has the empty
            // string as its directory.
            if (ivyFileRelativeParentDir.Equals(buildFileRelativeParentDir))
            {
                return (buildFileRelativeParentDir, buildFileRelativePath);
            }

            var (mappedBuildFileRelativeParentDir, mappedBuildFileRelativePath) =
                await ParseBuildFileToFindIvyFile(
                    baseDirectory,
                    ivyFileRelativePath,
                    buildFileRelativePath);
            if (mappedBuildFileRelativeParentDir is not null && mappedBuildFileRelativePath is not null)
            {
                return (mappedBuildFileRelativeParentDir, mappedBuildFileRelativePath);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Reports a match when the build file's basedir, or a literal ivy:resolve file attribute in
    /// any target, resolves to the ivy.xml's directory. Read and XML errors are logged and treated
    /// as no match.
    /// </summary>
    private async Task<(string? BuildFileParentDirRelativePath, string? BuildFileRelativePath)>
        ParseBuildFileToFindIvyFile(
            string baseDirectory,
            string ivyFileRelativePath,
            string buildFileRelativePath)
    {
        try
        {
            var buildFileFullPath = _fileSystem.Path.Combine(baseDirectory, buildFileRelativePath);
            var buildFileRelativeDir = _fileSystem.Path.GetDirectoryName(buildFileRelativePath) ?? string.Empty;
            var ivyFileRelativeDir = _fileSystem.Path.GetDirectoryName(ivyFileRelativePath) ?? string.Empty;
            var content = await _fileSystem.ReadFileAsync(buildFileFullPath, _logger, _cancellationToken.ScanCombinedCancellationToken);
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(content);
            if (xmlDocument.DocumentElement is not null)
            {
                var basedirAtt = xmlDocument.DocumentElement.Attributes["basedir"]?.InnerText;
                if (basedirAtt is not null)
                {
                    // Example: build file "app/build.xml" with basedir "../" resolves to the root
                    // "", matching a root-level ivy.xml.
                    basedirAtt = basedirAtt.TrimEnd('/');
                    var dir = ResolveDirFromBuildFile(buildFileRelativeDir, basedirAtt);
                    if (ivyFileRelativeDir.Equals(dir))
                    {
                        return (dir, buildFileRelativePath);
                    }
                }

                // GetElementsByTagName searches all descendants and matches the qualified name, so
                // only resolve elements written with the ivy prefix are seen.
                var targetElements = xmlDocument.DocumentElement.GetElementsByTagName("target");
                foreach (XmlElement targetElement in targetElements)
                {
                    foreach (XmlElement resolveElement in targetElement.GetElementsByTagName("ivy:resolve"))
                    {
                        var resolveFileAtt = resolveElement.Attributes["file"]?.InnerText;
                        // Values containing '$' refer to Ant properties that cannot be resolved
                        // from the file alone, so they are skipped.
                        if (resolveFileAtt is null || resolveFileAtt.Contains('$'))
                        {
                            continue;
                        }

                        // Only a forward-slash "/ivy.xml" part is removed, so "../lib/ivy.xml"
                        // becomes the directory "../lib".
                        resolveFileAtt = resolveFileAtt.Replace("/ivy.xml", string.Empty);

                        var resolveFileAttParentDir = ResolveDirFromBuildFile(buildFileRelativeDir, resolveFileAtt);
                        if (ivyFileRelativeDir.Equals(resolveFileAttParentDir))
                        {
                            return (resolveFileAttParentDir, buildFileRelativePath);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.Warning($"Could not parse {buildFileRelativePath} file", e);
            return (default, default);
        }

        return (default, default);
    }

    /// <summary>
    /// Applies a relative path to a directory one segment at a time: ".." drops the last segment
    /// but never goes above the root, and any other segment is appended. For base "app/build" and
    /// "../lib" the segments go app,build then app then app,lib, giving "app/lib" with the platform
    /// separator. The base is split only on the platform separator, while the relative path also
    /// splits on '/'.
    /// </summary>
    private string ResolveDirFromBuildFile(string buildFileParentDir, string to)
    {
        var buildFileParentDirItems = buildFileParentDir
            .Split(_fileSystem.Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        var buildFileToParentDirItems = to.Split(new[] { '/', _fileSystem.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var itemToMove in buildFileToParentDirItems)
        {
            if (itemToMove.Equals(".."))
            {
                if (buildFileParentDirItems.Count > 0)
                {
                    buildFileParentDirItems.RemoveAt(buildFileParentDirItems.Count - 1);
                }
            }
            else
            {
                buildFileParentDirItems.Add(itemToMove);
            }
        }

        // Climbing to or past the root yields the empty string, the same form used for a
        // root-level ivy.xml directory.
        if (buildFileParentDirItems.ToArray().Length == 0)
        {
            return string.Empty;
        }

        return string.Join(_fileSystem.Path.DirectorySeparatorChar, buildFileParentDirItems.ToArray());
    }
}
