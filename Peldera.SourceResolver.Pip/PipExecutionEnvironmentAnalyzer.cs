/*
 * Chooses at most one Python execution environment for a pip project from the paths of its
 * manifest files. Requirements files are tried first, including any extra patterns configured
 * under the "pip" key. Setuptools manifests are examined only when no requirements file matches,
 * and pyproject.toml files with a [tool.poetry] line and all setup.cfg files are passed over. The
 * chosen file's directory then selects the interpreter: with the language-versions flag on, the
 * project's version string decides; otherwise an exact directory mapping, wildcard entries up the
 * tree and a default are tried in turn. Failures are logged and yield an empty result.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using MoreLinq.Extensions;

namespace Peldera.SourceResolver.Pip;

[ExcludeFromCodeCoverage]
internal sealed class PipExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private const string RootConfigProjectPath = ".";
    private const string ProjectPathConfigWildCard = "*";

    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;
    private readonly IFeatureFlags _featureFlags;
    private readonly CancellationTokenContext _cancellationToken;

    public PipExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger,
        IScanArgumentsProvider scanArgumentsProvider, IFeatureFlagsProvider featureFlagsProvider, ICancellationTokenProvider cancellationTokenProvider)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _featureFlags = featureFlagsProvider.GetFeatureFlags();
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    /// <summary>
    /// Returns either an empty sequence or a single environment.
    /// </summary>
    public async Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        ExecutionEnvironment? resolveOptions;
        try
        {
            // The setuptools search, which reads files, runs only when the requirements search
            // returns null. An exception from either search lands in the catch below.
            resolveOptions = GenerateRequirementsResolveOptions(relativeFilePaths)
                             ?? await GenerateSetupToolsResolveOptions(relativeFilePaths, baseDirectory);
        }
        catch (Exception e)
        {
            _logger.ExecutionEnvironmentAnalyzerFailed(e);
            return Enumerable.Empty<ExecutionEnvironment>();
        }

        if (resolveOptions == null)
        {
            return Enumerable.Empty<ExecutionEnvironment>();
        }

        _logger.ExecutionEnvironmentAdded(resolveOptions);
        return resolveOptions.ToSingleItemArray();
    }

    /// <summary>
    /// Only the first matching path, in input order, decides the environment. Any other
    /// requirements files in the list do not affect the choice.
    /// </summary>
    private ExecutionEnvironment? GenerateRequirementsResolveOptions(IEnumerable<string> relativeFilePaths)
    {
        var scanFilePattern = new ScanFilePattern();
        scanFilePattern.AppendPatterns(Constants.PipRequirementsScanPattern);
        // nameof gives "Pip", so the lookup key is "pip".
        string identifier = nameof(PackageManagersDomain.Models.Source.Pip).ToLower();

        // User-configured extra manifest patterns for pip are joined with commas and appended to
        // the built-in requirements patterns.
        if (_scanArguments.AdditionalManifestPatterns.TryGetValue(identifier,
                out var additionalManifestPatterns))
        {
            scanFilePattern.AppendPatterns(
                new ScanFilePattern(string.Join(",", additionalManifestPatterns)));
        }

        var requirementsFilePath = relativeFilePaths.FirstOrDefault(p => scanFilePattern.IsMatchingAnyPattern(p));

        if (!string.IsNullOrEmpty(requirementsFilePath))
        {
            return SelectExecutionEnvironment(requirementsFilePath);
        }

        return null;
    }

    /// <summary>
    /// Walks the setuptools manifests in input order and returns the environment for the first one
    /// that is not skipped. If every match is skipped, it returns null.
    /// </summary>
    private async Task<ExecutionEnvironment?> GenerateSetupToolsResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var matchingFiles = relativeFilePaths.Where(p => Constants.PipSetupToolsScanPattern.IsMatchingAnyPattern(p));

        foreach (var relativeFilePath in matchingFiles)
        {
            if (relativeFilePath.EndsWith(Constants.PyProjectTomlFile, StringComparison.InvariantCultureIgnoreCase))
            {
                var fullFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
                var poetryFileContent = await _fileSystem.ReadFileAsync(fullFilePath, _logger, _cancellationToken.ScanCombinedCancellationToken);
                // Splits the file into non-empty lines and skips this pyproject.toml if any
                // trimmed line starts with "[tool.poetry]".
                if (!string.IsNullOrEmpty(poetryFileContent.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList().FirstOrDefault(s=> s.Trim().StartsWith("[tool.poetry]"))))
                {
                    continue;
                }
            }
            else if (relativeFilePath.EndsWith(Constants.SetupPyFile, StringComparison.InvariantCultureIgnoreCase))
            {
                // A setup.py is skipped when the same path with "setup.py" replaced by
                // "pyproject.toml" is also a match. For example, "svc/setup.py" is skipped when
                // "svc/pyproject.toml" is listed.
                if (matchingFiles.Contains(relativeFilePath.Replace(Constants.SetupPyFile, Constants.PyProjectTomlFile)))
                {
                    continue;
                }
            }
            else if (relativeFilePath.EndsWith(Constants.SetupCfgFile, StringComparison.InvariantCultureIgnoreCase))
            {
                // setup.cfg files never choose an environment on their own.
                continue;
            }

            return SelectExecutionEnvironment(relativeFilePath);
        }

        return null;
    }

    private bool FindWildCardConfig(string configProjectPath, out PythonVersion configuredValue)
    {
        // Gives the out parameter a value before any lookup runs; the caller reads it only when
        // the method returns true.
        configuredValue = (PythonVersion)(-1);
        var projectRelativePathsToPythonVersionsMapping = _scanArguments.ProjectRelativePathsToPythonVersionsMapping;
        // The walk stops on ".", which GetParentDirectoryNameInConfig returns once no separator
        // remains.
        while (configProjectPath != RootConfigProjectPath)
        {
            if (projectRelativePathsToPythonVersionsMapping.TryGetValue(configProjectPath + "/" + ProjectPathConfigWildCard, out configuredValue))
            {
                return true;
            }

            configProjectPath = GetParentDirectoryNameInConfig(configProjectPath);
        }

        if (configProjectPath == RootConfigProjectPath && projectRelativePathsToPythonVersionsMapping.TryGetValue(ProjectPathConfigWildCard, out configuredValue))
        {
            return true;
        }

        return false;
    }


    /// <summary>
    /// Cuts the path at its last platform directory separator and maps an empty result to ".". With
    /// "/" as separator, "a/b/requirements.txt" gives "a/b", while "requirements.txt" and "/x" both
    /// give ".".
    /// </summary>
    private string GetParentDirectoryNameInConfig(string path)
    {
        var separatorIndex = path.LastIndexOf(_fileSystem.Path.DirectorySeparatorChar);
        var result = separatorIndex < 0 ? string.Empty : path.Substring(0, separatorIndex);
        if (string.IsNullOrEmpty(result))
        {
            result = RootConfigProjectPath;
        }

        return result;
    }

    private ExecutionEnvironment? SelectExecutionEnvironment(string path)
    {
        try
        {
            // With the flag on, only the project-level version string matters and the path is
            // ignored. Any value other than "2.7", "3.11" or "3.12", including null, selects 3.13.
            if (_featureFlags.LanguageVersionsEnable)
            {
                return _scanArguments.ProjectSettings.LanguageVersions.PythonLanguageVersion switch
                {
                    "2.7" => ExecutionEnvironment.PipPython27,
                    "3.11" => ExecutionEnvironment.PipPython311,
                    "3.12" => ExecutionEnvironment.PipPython312,
                    _ => ExecutionEnvironment.PipPython313
                };
            }

            // Mapping keys are directories relative to the scan root, so the lookup uses the
            // manifest's parent directory.
            var projectParentRelativeDirectory = GetParentDirectoryNameInConfig(path);
            // An exact entry for the directory wins; next comes the nearest wildcard entry up the
            // tree, then PipResolveOptions.DefaultPythonVersion.
            var version = _scanArguments.ProjectRelativePathsToPythonVersionsMapping
                              .TryGetValue(projectParentRelativeDirectory, out var configuredVersion)
                          || FindWildCardConfig(projectParentRelativeDirectory!, out configuredVersion)
                ? configuredVersion
                : PipResolveOptions.DefaultPythonVersion;

            // With the flag off, only two environments are possible: Python2 gives 2.7, and every
            // other version gives 3.11.
            return version == PythonVersion.Python2 ? ExecutionEnvironment.PipPython27 : ExecutionEnvironment.PipPython311;
        }
        catch (Exception)
        {
            // Lookup errors are logged and turn into a null result, which the caller reports as no
            // environment.
            _logger.ExecutionEnvironmentNoFound();
        }

        return null;
    }
}
