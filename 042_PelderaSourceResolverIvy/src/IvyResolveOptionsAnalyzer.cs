/*
 * Builds the per-file resolve options for an Ivy scan by pairing each ivy.xml with a build.xml
 * that drives it. Paths are first sorted by file name: each build.xml is registered at once with
 * plain ResolveOptions, which the resolver later skips, and each ivy.xml is kept for pairing. An
 * ivy.xml is paired with the first build.xml, in discovery order, that is in the same directory,
 * whose basedir resolves to the ivy file's directory, or whose ivy:resolve file attribute points
 * there. Paired files get IvyResolveOptions keyed by their path without the base directory;
 * unpaired ones are left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy;

public sealed class IvyResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public IvyResolveOptionsAnalyzer(
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
    {
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() =>
        {
            return GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory);
        },
            "ResolveOptionsAnalyzer",
            ResolvingModuleType.Ivy.ToString()
        );
    }

    private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var resolveConfiguration = new DependencyResolutionConfiguration();
        var buildFilesRelativePaths = new List<string>();
        var ivyFilesRelativePaths = new List<string>();

        foreach (var relativeFilePath in relativeFilePaths)
        {
            // Checks compare only the file name and ignore case, so 'IVY.XML' counts; any other
            // file is ignored.
            if (Path.GetFileName(relativeFilePath).EqualsIgnoreCase("ivy.xml"))
            {
                _logger.Debug("Found ivy.xml file: " + relativeFilePath);
                ivyFilesRelativePaths.Add(relativeFilePath);
            }
            else if (Path.GetFileName(relativeFilePath).EqualsIgnoreCase("build.xml"))
            {
                _logger.Debug("Found build.xml file: " + relativeFilePath);
                buildFilesRelativePaths.Add(relativeFilePath);

                // Build file keys are stored without the base directory, like the ivy.xml keys
                // below.
                var buildFileRelativePath = RemoveBaseDirectory(baseDirectory, relativeFilePath);
                resolveConfiguration.FileResolveConfigurations.Add(buildFileRelativePath, new ResolveOptions(DependencyType.Ivy, nameof(IvyDependencyResolver)));
            }
        }

        // Pairing starts only after every path has been classified, so a build.xml listed after
        // its ivy.xml is still considered.
        foreach (var ivyFileRelativePath in ivyFilesRelativePaths)
        {
            try
            {
                var (reportDirectoryRelativePath, buildFileRelativePath) = RelateBuildFileToIvyFile(baseDirectory, ivyFileRelativePath, buildFilesRelativePaths);

                // Either value being null means no build file relates to this ivy.xml, so it gets
                // no resolve options.
                if (reportDirectoryRelativePath == null || buildFileRelativePath == null)
                {
                    continue; // not related
                }

                _logger.Debug("build.xml file: " + buildFileRelativePath + " resolves ivy.xml file: " + ivyFileRelativePath);

                // The report directory is the ivy file's own directory. For an ivy.xml in the base
                // directory it becomes empty, which the resolver treats as no subfolder.
                var reportFileDirRelativePath = RemoveBaseDirectory(baseDirectory, reportDirectoryRelativePath);
                var buildFileRelativePathNoBaseDirectory = RemoveBaseDirectory(baseDirectory, buildFileRelativePath);
                var ivyFileRelativePathNoBaseDirectory = RemoveBaseDirectory(baseDirectory, ivyFileRelativePath);

                var ivyResolveOptions = new IvyResolveOptions(buildFileRelativePathNoBaseDirectory, reportFileDirRelativePath);
                resolveConfiguration.FileResolveConfigurations.Add(ivyFileRelativePathNoBaseDirectory, ivyResolveOptions);
            }
            catch (Exception exception)
            {
                _logger.Warning("Fail to add " + ivyFileRelativePath + " to resolution", exception);
            }
        }

        return resolveConfiguration.ToTask();
    }

    private string RemoveBaseDirectory(string baseDirectory, string fullFilePath)
    {
        // Replace removes every occurrence of baseDirectory, not only a leading one, and then
        // leading separators are trimmed. Example on Unix: base '/repo' and '/repo/a/build.xml'
        // give '/a/build.xml', then 'a/build.xml'. A path without the base only loses its leading
        // separators.
        return fullFilePath.Replace(baseDirectory, string.Empty).TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Returns the report directory and build file path for the first matching build file, or
    /// (null, null). Every match returns the ivy file's own parent directory as the report
    /// directory.
    /// </summary>
    private (string, string) RelateBuildFileToIvyFile(string baseDirectory, string ivyFileRelativePath, ICollection<string> buildFilesRelativePaths)
    {
        // GetDirectoryName gives '' for a bare file name and null for a root; both are treated as
        // ''.
        var ivyFileParentDir = Path.GetDirectoryName(ivyFileRelativePath) ?? string.Empty;

        foreach (var buildFileRelativePath in buildFilesRelativePaths)
        {
            var buildFileParentDir = Path.GetDirectoryName(buildFileRelativePath) ?? string.Empty;

            // A build file in the same directory matches without parsing; the comparison is
            // ordinal and case-sensitive.
            if (ivyFileParentDir.Equals(buildFileParentDir))
            {
                return (buildFileParentDir, buildFileRelativePath); // it is the report dir and the report file path
            }

            (string reportFileDir, string buildFileRelativePath) result = ParseBuildFileToFindIvyFile(baseDirectory, ivyFileRelativePath, buildFileRelativePath);

            (string reportDir, string aBuildFileRelativePath) = result;

            if (reportDir != null && aBuildFileRelativePath != null)
            {
                return (reportDir, aBuildFileRelativePath);
            }
        }

        return (null, null); // no relation found
    }

    /// <summary>
    /// Tests two ways a build file can point at the ivy file's directory: the root basedir
    /// attribute, then each ivy:resolve file attribute inside a target. Read and XML errors are
    /// logged and reported as no relation, so the caller moves on to the next build file.
    /// </summary>
    private (string, string) ParseBuildFileToFindIvyFile(string baseDirectory, string ivyFileRelativePath, string buildFileRelativePath)
    {
        try
        {
            var buildFileFullPath = Path.Combine(baseDirectory, buildFileRelativePath);
            var buildFileParentDir = Path.GetDirectoryName(buildFileRelativePath) ?? string.Empty;
            var ivyFileParentDir = Path.GetDirectoryName(ivyFileRelativePath) ?? string.Empty;

            var buildFileContent = _fileSystem.ReadFile(buildFileFullPath);

            var doc = new XmlDocument();
            doc.LoadXml(buildFileContent);

            var mainElement = doc.DocumentElement;

            if (mainElement == null)
            {
                return (null, null);
            }

            var basedirAttribute = mainElement.Attributes["basedir"]?.InnerText;

            if (basedirAttribute != null)
            {
                // Trailing slashes are trimmed before resolving. Example: build file
                // 'app/build/build.xml' with basedir '../' gives '..', which resolves to 'app' and
                // matches an ivy.xml at 'app/ivy.xml'.
                basedirAttribute = basedirAttribute.TrimEnd('/');
                var directory = ResolveDirFromBuildFile(buildFileParentDir, basedirAttribute);

                if (ivyFileParentDir.Equals(directory)) // it is the report dir, and the report file path
                {
                    return (directory, buildFileRelativePath);
                }
            }

            var targetElements = mainElement.GetElementsByTagName("target");

            foreach (XmlElement targetElement in targetElements)
            {
                // Matching is by qualified tag name, so only elements written with the 'ivy'
                // prefix are found.
                var ivyResolveElements = targetElement.GetElementsByTagName("ivy:resolve");

                foreach (XmlElement ivyResolveElement in ivyResolveElements)
                {
                    var fileAttribute = ivyResolveElement.Attributes["file"]?.InnerText;

                    // Values containing '$' refer to Ant properties, which are not expanded here,
                    // so they are skipped.
                    if (fileAttribute == null || fileAttribute.Contains('$'))
                    {
                        continue;
                    }

                    // Example: a build file in the base directory with file='modules/core/ivy.xml'
                    // resolves to 'modules/core'.
                    fileAttribute = fileAttribute.Replace("/ivy.xml", string.Empty);
                    var directory = ResolveDirFromBuildFile(buildFileParentDir, fileAttribute);

                    if (ivyFileParentDir.Equals(directory)) // it is the report dir, and the report file path
                    {
                        return (directory, buildFileRelativePath);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            _logger.Warning("Could not parse " + buildFileRelativePath + " file", exception);
            return (null, null);
        }

        // no relation found
        return (null, null);
    }

    /// <summary>
    /// Applies dirAtt's segments to the build file's directory. '..' removes the last segment and
    /// is ignored once none remain. Empty segments from leading or doubled separators are dropped,
    /// and any other segment, including '.', is appended. The result is joined with the platform
    /// separator, and '' is returned when no segments remain.
    /// </summary>
    private static string ResolveDirFromBuildFile(string buildFileParentDir, string dirAtt)
    {
        var buildFileDirs = buildFileParentDir.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).ToList();
        var dirAttSegments = dirAtt.Split(new[] { '/', Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).ToList();

        foreach (var dirAttSegment in dirAttSegments)
        {
            if (dirAttSegment.Equals(".."))
            {
                if (buildFileDirs.Count > 0)
                {
                    buildFileDirs.RemoveAt(buildFileDirs.Count - 1);
                }
            }
            else
            {
                buildFileDirs.Add(dirAttSegment);
            }
        }

        if (buildFileDirs.ToArray().Length == 0)
        {
            return string.Empty;
        }

        var directory = string.Join(Path.DirectorySeparatorChar, buildFileDirs.ToArray());

        return directory;
    }
}
