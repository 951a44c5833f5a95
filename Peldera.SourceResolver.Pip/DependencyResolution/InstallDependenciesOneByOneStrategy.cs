/*
 * Turns a requirements file into a set of individual requirements and installs them through a
 * single script command on the executor, so one bad entry need not stop the rest. Each line has
 * its comments and environment markers removed. Option lines go to the shared flag collector, and
 * every other line becomes a quoted, escaped requirement id. Each id is mapped to the collector's
 * options as they stand after the lines before it. If the executor throws a
 * PackageManagerException, success lines in stdout are counted and each stderr line is parsed into
 * a Package reported as potentially private. Every result is marked as partial.
 */
#region

using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Parsers;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using MoreLinq;

#endregion

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class InstallDependenciesOneByOneStrategy : IInstallPipDependenciesStrategy
{
    private readonly IFileSystem                    _fileSystem;
    private readonly IExtendedLogger                _logger;
    private readonly IScanArguments                 _scanArguments;
    private readonly CancellationTokenContext       _cancellationToken;
    private readonly IRequirementFileFlagCollector  _requirementFileFlagCollector;

    /// <summary>
    /// Either matches "name==version" or "name @ target", capturing package, separator and version,
    /// or matches a line that is only a bare name. For "requests==2.31.0" this gives package
    /// "requests" and version "2.31.0"; "flask" matches the second branch with no version group.
    /// The lookbehind lets only whitespace precede the package name.
    /// </summary>
    private readonly Regex _dependencyExtractor = new(
        @"(?<=^\s*)(?<package>[^\s""=@]+)\s*(?<separator>={2}|@)\s*(?<version>.*)|^(?<package>[^\s""=@]+)$",
        RegexOptions.Compiled
    );

    private static readonly Regex EggMatch = new(
        @"git[^@]+@(?<version>[^#&]+)[#&]+egg=(?<name>[A-Za-z0-9._\-]+)",
        RegexOptions.Compiled
    );

    public InstallDependenciesOneByOneStrategy(
        IRequirementFileFlagCollector requirementFileFlagCollector,
        ICancellationTokenProvider    cancellationTokenProvider,
        IScanArgumentsProvider        scanArgumentsProvider,
        IFileSystem                   fileSystem,
        IExtendedLogger               logger,
        IEmbeddedResourceProvider     embeddedResourceProvider
    ) {
        // The scan token is read once here, and the file read and the script command both use its
        // combined token.
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _requirementFileFlagCollector = requirementFileFlagCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public int Priority => 1;

    /// <summary>
    /// This strategy is offered only when the scan arguments ask for partial results.
    /// </summary>
    public bool CanInstall() => _scanArguments.ShouldResolvePartialResults;

    public async Task<InstallationResultDto> TryInstall(
        string                   venvPath,
        string                   baseDirectory,
        string                   manifestFilePath,
        string                   additionalParameters,
        IPipCommandExecutor      commandExecutor,
        IDictionary<string, string> proxyEnvVars
    ) {
        string[] manifestFileLines = await _fileSystem.File.ReadAllLinesAsync(
            manifestFilePath,
            _cancellationToken.ScanCombinedCancellationToken
        );

        List<Package> potentialPrivate = new();

        // GetDirectoryName can return null, for example for a root path, so the value falls back
        // to an empty string before it is passed to the path helpers and the executor.
        string manifestFileDirectory = _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty;
        // The key is the quoted requirement id. TryAdd keeps the options from the first occurrence
        // when a requirement is repeated.
        Dictionary<string, string> requirements = new();

        foreach (var manifestFileLine in manifestFileLines)
        {
            // Blank lines and whole-line comments are dropped here. Trailing comments are handled
            // by RemoveComments.
            if (string.IsNullOrWhiteSpace(manifestFileLine) || manifestFileLine.TrimStart().StartsWith('#'))
                continue;

            // Comments are stripped before markers, so "requests==2.31 ; python_version<'3.8'  #
            // pin" becomes "requests==2.31 ; python_version<'3.8'" and then "requests==2.31".
            string firstStepCleaningLine = RemoveComments(manifestFileLine);
            string secondStepClearedLine = RemoveMarkers(firstStepCleaningLine);

            // Option lines only change the collector's state and add no requirement.
            if (IsAdditionalOption(manifestFileDirectory, secondStepClearedLine))
                continue;

            string requirementId = GetRequirementId(manifestFileDirectory, secondStepClearedLine);
            // This captures the collector's options at this point, reflecting only the option
            // lines already read.
            string requirementOptions = _requirementFileFlagCollector.GetOptions();
            requirements.TryAdd(requirementId, requirementOptions);
        }

        try
        {
            // All collected requirements are passed in one call. What the script does with them is
            // up to the executor.
            await commandExecutor.ExecuteScriptCommand(
                proxyEnvVars,
                requirements,
                additionalParameters,
                manifestFileDirectory,
                venvPath,
                _cancellationToken.ScanCombinedCancellationToken
            );
        }
        catch (PackageManagerException exception)
        {
            // This count comes from stdout, while the failed entries below come from stderr.
            var installedDependencies = GetInstalledDependencies(exception.Output);
            // Every remaining stderr line is treated as one failed requirement and may be added to
            // potentialPrivate.
            GetFailedDependencies(exception.Error).ForEach(
                failedDependency =>
                {
                    _logger.Debug(
                        $"Cannot install the package specified by '{failedDependency}' at {manifestFilePath} due to an error."
                    );
                    AddPotentialPrivate(potentialPrivate, failedDependency);
                }
            );

            // If nothing counted as installed and no failed line could be parsed, the result is a
            // failure that keeps the exception.
            if (installedDependencies == 0 && potentialPrivate.Count == 0)
            {
                _logger.Debug("Could not resolve any dependency for file: " + manifestFilePath);

                return new InstallationResultDto(true, new List<Package>())
                       {
                           IsSuccess = false, Exception = exception
                       };
            }

            // When anything was installed or parsed, the result counts as a success even though
            // the command threw. The exception is still attached for the caller.
            return new InstallationResultDto(true, potentialPrivate)
                   {
                       IsSuccess = true, Exception = exception
                   };
        }

        // With no exception, the result is a success with no potentially private packages.
        return new InstallationResultDto(true, new List<Package>())
               {
                   IsSuccess = true, Exception = null
               };
    }

    /// <summary>
    /// Counts non-blank lines starting with "Successfully installed" and halves them with integer
    /// division, so 3 lines give 1 and a single line gives 0.
    /// </summary>
    private static int GetInstalledDependencies(string pipInstallOutput)
        => pipInstallOutput
          .Split(System.Environment.NewLine)
          .Where(s => !string.IsNullOrWhiteSpace(s))
          .Count(s => s.StartsWith("Successfully installed")) / 2;

    /// <summary>
    /// Lines are split on the platform newline, blank lines are dropped, and exit-code notices are
    /// discarded.
    /// </summary>
    private static IEnumerable<string> GetFailedDependencies(string pipInstallOutputError)
        => pipInstallOutputError
          .Split(
               System.Environment.NewLine
           )
          .Where(s => !string.IsNullOrWhiteSpace(s))
          .Where(s => !s.StartsWith("command terminated with exit code"));

    private static string RemoveComments(string inputValue)
        => Regex.Replace(inputValue, @"\s#.*", string.Empty).Trim();

    /// <summary>
    /// Everything from the first ';' onward is treated as an environment marker and removed.
    /// </summary>
    private string RemoveMarkers(string inputValue)
        => Regex.Replace(inputValue, @";.*", string.Empty).Trim();

    /// <summary>
    /// Checks the line's prefix in a fixed order. Nested "-r" files are skipped without touching
    /// the collector, index, constraint and trusted-host lines update the matching option group,
    /// and true means the line is not a requirement.
    /// </summary>
    private bool IsAdditionalOption(string directoryName, string line)
    {
        if (line.StartsWith("-r"))
        {
            return true;
        }

        if (line.StartsWith("-i") || line.StartsWith("--index-url") || line.StartsWith("--extra-index-url"))
        {
            _requirementFileFlagCollector.UpdateIndexOptions(line);

            return true;
        }

        if (line.StartsWith("-c") || line.StartsWith("--constraint"))
        {
            _requirementFileFlagCollector.UpdateInstallOptions(directoryName, line);

            return true;
        }

        if (line.StartsWith("--trusted-host"))
        {
            _requirementFileFlagCollector.UpdateGeneralOptions(line);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Editable "-e" lines are kept whole. All other lines go through IsLocal first, and both kinds
    /// are escaped and wrapped in double quotes.
    /// </summary>
    private string GetRequirementId(string directoryName, string line)
    {
        if (!line.StartsWith("-e"))
        {
            return $"\"{EscapeForDoubleQuotes(IsLocal(line, directoryName))}\"";
        }

        return $"\"{EscapeForDoubleQuotes(line)}\"";
    }

    // Keeps pip's ${NAME} environment variables; any other shell syntax in the line stays literal.
    private static string EscapeForDoubleQuotes(string value)
        => Regex.Replace(value, @"[\\""`]|\$(?!\{\w+\})", @"\$&");

    /// <summary>
    /// For .whl, .tar.gz or .zip entries without "://", the path is combined with the manifest
    /// directory and then made relative to that same directory again. Any other line is returned
    /// unchanged.
    /// </summary>
    private string IsLocal(string line, string directoryName)
        => EndsWithZip(line) && !line.Contains("://")
               ? _fileSystem.Path.GetRelativePath(
                   directoryName,
                   _fileSystem.Path.Combine(directoryName, line)
               )
               : line;

    private static bool EndsWithZip(string file)
        => file.EndsWith(".whl") || file.EndsWith(".tar.gz") || file.EndsWith(".zip");

    /// <summary>
    /// The egg pattern is tried first, then the general extractor, and "latest" is used when no
    /// version was captured. For "Flask_Login==0.6.3" the result is name "flask-login" with version
    /// "0.6.3".
    /// </summary>
    private Package ParsePackage(string dependencyId)
    {
        string name;
        string version;
        var eggMatch = EggMatch.Match(dependencyId);

        if (eggMatch.Success)
        {
            name = eggMatch.Groups["name"].Value;
            version = eggMatch.Groups["version"].Value;
        }
        else
        {
            var match = _dependencyExtractor.Match(dependencyId);
            name = match.Groups["package"].Value;
            version = match.Groups["version"].Success ? match.Groups["version"].Value : "latest";
        }

        return new Package(PipRequirementsParser.NormalizePackageName(name), version);
    }

    /// <summary>
    /// Only stderr lines that the extractor recognises become packages. Any other line is logged
    /// and ignored.
    /// </summary>
    private void AddPotentialPrivate(ICollection<Package> potentialPrivate, string requirementId)
    {
        if (_dependencyExtractor.IsMatch(requirementId))
        {
            potentialPrivate.Add(
                ParsePackage(requirementId)
            );
        }
        else
        {
            _logger.Info($"Could not process dependency version correctly: \"{requirementId}\"");
        }
    }
}
