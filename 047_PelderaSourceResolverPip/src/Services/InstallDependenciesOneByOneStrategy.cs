/*
 * Installs a requirements file one line at a time when the scan asks for partial results, so a
 * failing requirement does not stop the rest. Each usable line becomes its own pip install command
 * through the executor. Index URL lines instead update the shared extra arguments provider, which
 * later commands read, and '-r' lines are skipped. Failed lines that the regex can parse become
 * potential private packages with a name and version. The returned DTO carries a partial-result
 * flag and that list, and whether index URLs are set is recorded on the scope.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Pip.Models;
using MoreLinq;

namespace Peldera.SourceResolver.Pip.Services;

internal sealed class InstallDependenciesOneByOneStrategy : IInstallPipDependenciesStrategy
{
    private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    /// <summary>
    /// Matches a quoted requirement: a name up to '=', whitespace or a quote, optionally followed
    /// by '==' or '@' and a version running to the closing quote. For example,
    /// "\"requests==2.31.0\"" gives requests and 2.31.0, while "\"requests&gt;=2.0\"" and unquoted
    /// '-e' lines do not match.
    /// </summary>
    private readonly Regex _dependencyExtractor =
        new("\"(?<package>[^=\\s\"]+)\\s*((?<separator>\\=\\=|\\@)\\s*(?<version>.*))?\"", RegexOptions.Compiled);

    public InstallDependenciesOneByOneStrategy(IPipExtraArgumentsProvider pipExtraArgumentsProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IExtendedLogger logger)
    {
        _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// True only when partial results are requested, which is the opposite of the full-file
    /// strategy's check.
    /// </summary>
    public bool CanInstall()
    {
        return _scanArguments.ShouldResolvePartialResults;
    }

    public async Task<InstallationResultDto> TryInstall(IPipCommandExecutor pipCommandExecutor,
        string requirementsFilePath,
        string envName,
        string workingFolder,
        IScanMetadataCollectionScope scope,
        IDictionary<string, string>? proxyEnvVars,
        string pipAdditionalParameters)
    {
        var requirementsFile = await _fileSystem.ReadAllLinesAsync(requirementsFilePath);
        var directoryName = Path.GetDirectoryName(requirementsFilePath);

        var result = (await TryInstallDependenciesOneByOne(pipCommandExecutor, requirementsFilePath, scope,
            proxyEnvVars,
            envName,
            workingFolder, requirementsFile, directoryName!, pipAdditionalParameters)).ToList();

        // The result is partial as soon as any single line failed to install.
        var partialResults = result.Any(x => x.Item2 == false);
        var successfullyInstalledDependencies = result.Count(x => x.Item2 == true);
        // This query is lazy, so ParsePackage runs again each time it is enumerated: by Any below
        // and by whoever reads PotentialPrivate.
        var unparsedResults = result.Where(x => x.Item2 == false && _dependencyExtractor.IsMatch(x.Item1)).Select(ParsePackage);
        result.Where(x => x.Item2 == false && !_dependencyExtractor.IsMatch(x.Item1)).ForEach(x => 
            _logger.Info($"Could not process dependency version correctly: {x.Item1}"));
        
        scope.AddDiagnosticBoolValue(nameof(IPipExtraArgumentsProvider.IndexUrl), !_pipExtraArgumentsProvider.IndexUrl.IsNullOrEmpty());
        scope.AddDiagnosticBoolValue(nameof(IPipExtraArgumentsProvider.ExtraIndexUrl), !_pipExtraArgumentsProvider.ExtraIndexUrl.IsNullOrEmpty());
        
        // The log entry is written when something failed and either nothing succeeded or none of
        // the failures could be parsed into a package.
        if (partialResults && (successfullyInstalledDependencies == 0 || !unparsedResults.Any()))
        {
            _logger.Info($"Could not resolve any dependency for file: {requirementsFilePath}");
        }

        return new InstallationResultDto
        {
            IsPartialResult = partialResults,
            PotentialPrivate = unparsedResults
        };
    }

    private Package ParsePackage((string Item1, bool Item2) result)
    {
        var dependencyLine = result.Item1;
        var match = _dependencyExtractor.Match(dependencyLine);
        var package = match.Groups["package"].Value;
        // A quoted name with no separator, such as "\"flask\"", gets the version "latest".
        var version = match.Groups["version"].Success ? match.Groups["version"].Value : "latest";
        return new Package(package, version);
    }

    private async Task<IEnumerable<(string, bool)>> TryInstallDependenciesOneByOne(IPipCommandExecutor pipCommandExecutor,
        string requirementsFilePath,
        IScanMetadataCollectionScope scope,
        IDictionary<string, string>? proxyEnvVars,
        string envName,
        string workingFolder,
        IEnumerable<string> requirementsFile,
        string directoryName,
        string pipAdditionalParameters)
    {
        var result = new List<(string, bool)>();
        
        foreach (var requirementLine in requirementsFile)
        {
            // Blank lines and whole-line comments are skipped before inline comment removal.
            if (string.IsNullOrWhiteSpace(requirementLine) || requirementLine.StartsWith("#"))
            {
                continue;
            }

            // Only a '#' preceded by whitespace starts a comment. For example, "numpy==1.26 #
            // pinned" becomes "numpy==1.26", while "pkg#x" is kept whole.
            var line = RemoveComments(requirementLine);

            if (line.StartsWith("-r"))
            {
                continue;
            }

            if (line.StartsWith("-i") || line.StartsWith("--index-url") || line.StartsWith("--extra-index-url"))
            {
                _pipExtraArgumentsProvider.UpdateArguments(line);
                continue;
            }

            // Editable lines are passed as written. Other lines are quoted, which lets the regex
            // parse them later, and archive files are made relative to the requirements file's
            // folder. For example, "libs/pkg.whl" beside "/repo/requirements.txt" becomes
            // "\"/repo/libs/pkg.whl\"".
            var requirementId = line.StartsWith("-e") ? line : $"\"{IsLocal(line, directoryName)}\"";
            var pipResult = await pipCommandExecutor.ExecutePipCommand(requirementId, proxyEnvVars, envName,
                workingFolder, pipAdditionalParameters);

            // A nonzero exit marks only this line as failed, and its error is added to the scope
            // diagnostics before the loop moves on.
            if (pipResult.ExitCode != 0)
            {
                result.Add((requirementId, false));
                _logger.Warning($"Cannot install the package specified by '{requirementLine}' at {requirementsFilePath} due to an error: {pipResult.Error}");
                scope.AddDiagnosticStringValue("RequirementLineInstallationError", pipResult.Error);
            }
            else
            {
                result.Add((requirementId, true));
            }
        }

        return result;
    }

    private static string IsLocal(string line, string directoryName)
    {
        return EndsWithZip(line) ? Path.Combine(directoryName, line) : line;
    }

    private static bool EndsWithZip(string file)
    {
        return file.EndsWith(".whl") || file.EndsWith(".tar.gz") || file.EndsWith(".zip");
    }

    private static string RemoveComments(string inputValue)
    {
        return Regex.Replace(inputValue, @"\s#.*", string.Empty).Trim();
    }
}
