/*
 * Picks the Python runtime for Poetry commands from the first pyproject.toml in the scan that has
 * a [tool.poetry] line. Candidates are filtered by file name and each is read and checked. The
 * first that qualifies yields a single environment: Python 3.11, unless language versions are
 * enabled and the project settings ask for 3.12 or 3.13. Lock files never yield an environment. An
 * empty sequence comes back when no file qualifies. The options analyzer builds this class itself
 * and takes the first element.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.Poetry;

[ExcludeFromCodeCoverage]
internal sealed class PoetryExecutionEnvironmentAnalyzer: IExecutionEnvironmentAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;
    private readonly IFeatureFlags _featureFlags;
    private readonly CancellationTokenContext _cancellationToken;

    public PoetryExecutionEnvironmentAnalyzer(IFileSystem fileSystem,
                                               IExtendedLogger logger,
                                               IScanArgumentsProvider scanArgumentsProvider,
                                               IFeatureFlagsProvider featureFlagsProvider,
                                               ICancellationTokenProvider cancellationTokenProvider)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _featureFlags = featureFlagsProvider.GetFeatureFlags();
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task<IEnumerable<Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.ExecutionEnvironment>> GetExecutionEnvironment(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var manifestsRelativePaths = GetManifests(relativeFilePaths);

        foreach (var manifestFileRelativePath in manifestsRelativePaths)
        {
            try
            {
                var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, manifestFileRelativePath);

                // A pyproject.toml without a [tool.poetry] line is skipped, while poetry.lock
                // paths pass this test whatever their content.
                if (await IsNotPoetry(manifestFilePath)  && !manifestFilePath.EndsWith("poetry.lock"))
                {
                    continue;
                }
                
                var lockFilePath = GetLockFilePath(manifestFilePath);

                // The lock path is built from the file's own directory, so it equals the file path
                // only when the file is that poetry.lock, and lock files are dropped here. A
                // pyproject.toml with no lock gives null, which never matches, so it goes on.
                if (manifestFilePath == lockFilePath)
                {
                    continue;
                }
            }
            catch (Exception exception)
            {
                // A read or path error drops only this file, and the search goes on with the next
                // candidate.
                _logger.ExecutionEnvironmentAnalyzerFailed(exception);
                continue;
            }

            try
            {
                // 3.11 is the fallback both when the flag is off and when the configured version
                // is empty or not listed. For example, "3.10" keeps PoetryPython311, while "3.12"
                // switches to PoetryPython312.
                var executionEnvironment = CommandExecution.ExecutionEnvironments.ExecutionEnvironment.PoetryPython311;
                
                if (_featureFlags.LanguageVersionsEnable)
                {
                    var languageVersion = _scanArguments.ProjectSettings.LanguageVersions.PythonLanguageVersion;
                    
                    if (!string.IsNullOrEmpty(languageVersion))
                    {
                        switch (languageVersion)
                        {
                            case "3.11":
                                executionEnvironment = CommandExecution.ExecutionEnvironments.ExecutionEnvironment.PoetryPython311;
                                break;
                            case "3.12":
                                executionEnvironment = CommandExecution.ExecutionEnvironments.ExecutionEnvironment.PoetryPython312;
                                break;
                            case "3.13":
                                executionEnvironment = CommandExecution.ExecutionEnvironments.ExecutionEnvironment.PoetryPython313;
                                break;
                        }
                    }
                }

                _logger.ExecutionEnvironmentAdded(executionEnvironment);
                // Returns on the first qualifying manifest, so later manifests are never examined
                // and the result holds at most one environment.
                return executionEnvironment.ToSingleItemArray();
            }
            catch (Exception)
            {
                // An error while choosing the version is logged and the next manifest is tried.
                _logger.ExecutionEnvironmentNoFound();
            }
        }
        
        return [];
    }

    /// <summary>
    /// Keeps paths whose file name matches pyproject.toml or poetry.lock, whatever directory they
    /// sit in.
    /// </summary>
    private IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath => _fileSystem.Path.GetFileName(filePath)
                                                              .EqualsIgnoreCase("pyproject.toml") ||
                                                   _fileSystem.Path.GetFileName(filePath)
                                                              .EqualsIgnoreCase("poetry.lock"));
    }
    
    /// <summary>
    /// Looks for poetry.lock beside the given file and returns its full path, or null when it does
    /// not exist. A path with no directory part falls back to an empty directory, so the bare name
    /// is checked.
    /// </summary>
    private string? GetLockFilePath(string manifestFilePath)
    {
        var directory = _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty;
        var lockFilePath = _fileSystem.Path.Combine(directory, "poetry.lock");

        if (!_fileSystem.File.Exists(lockFilePath))
        {
            return null;
        }

        return lockFilePath;
    }

    /// <summary>
    /// Scans non-empty lines for one that starts with [tool.poetry] after trimming, and returns
    /// true when none does. "[tool.poetry.dependencies]" also matches, since only the prefix is
    /// compared. A file that does not exist returns false. Reading stops at the first match and
    /// honours the scan's combined cancellation token.
    /// </summary>
    private async Task<bool> IsNotPoetry(string manifestFilePath)
    {
        if (!_fileSystem.File.Exists(manifestFilePath))
        {
            return false;
        }
        
        var projectNameLine = await _fileSystem.File.ReadLinesAsync(manifestFilePath, _cancellationToken.ScanCombinedCancellationToken)
                                         .Where(c => !string.IsNullOrEmpty(c))
                                         .FirstOrDefaultAsync(s => s.Trim().StartsWith("[tool.poetry]"), _cancellationToken.ScanCombinedCancellationToken);

        return string.IsNullOrEmpty(projectNameLine);
    }

}
