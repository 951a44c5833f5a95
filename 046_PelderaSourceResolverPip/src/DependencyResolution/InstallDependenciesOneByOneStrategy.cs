/*
 * Installs the lines of a pip requirements file one at a time, so that one failing requirement
 * does not stop the rest, and reports which failures look like named packages. TryInstall reads
 * the file, and TryInstallDependenciesOneByOne runs one pip command per usable line and collects
 * (requirement, succeeded) pairs. Failed pairs that the quoted-name regex matches are parsed into
 * Package entries as possible private packages. Index options found in the file are pushed into
 * the extra-arguments provider during the loop, so the IndexUrl and ExtraIndexUrl diagnostics
 * recorded afterwards reflect them. The strategy applies only when partial results are requested.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using MoreLinq;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class InstallDependenciesOneByOneStrategy : IInstallPipDependenciesStrategy
{
    private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;
    private readonly IScanArguments _scanArguments;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// Matches a quoted requirement and captures the name plus an optional version after == or @.
    /// For example, "requests==2.31.0" gives package requests and version 2.31.0, while "requests"
    /// has no version group. Editable -e lines are never quoted, so they never match.
    /// </summary>
    private readonly Regex _dependencyExtractor = new(@"""(?<package>[^=\s""]+)\s*((?<separator>\=\=|\@)\s*(?<version>.*))?""", RegexOptions.Compiled);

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

    public bool CanInstall()
    {
        return _scanArguments.ShouldResolvePartialResults;
    }

    public async Task<InstallationResultDto> TryInstall(string envName,
        string workingFolder,
        string requirementsFilePath,
        string pipAdditionalParameters,
        IScanMetadataCollectionScope scope,
        IPipCommandExecutor pipCommandExecutor,
        IDictionary<string, string> proxyEnvVars)
    {
        var requirementsFile = await _fileSystem.ReadAllLinesAsync(requirementsFilePath);
        var directoryName = Path.GetDirectoryName(requirementsFilePath);

        var installationResults = (await TryInstallDependenciesOneByOne(pipCommandExecutor, requirementsFilePath, scope, proxyEnvVars, envName,
            workingFolder, requirementsFile, directoryName, pipAdditionalParameters)).ToList();

        // A result is partial when at least one requirement failed, so an empty file yields an
        // empty list and a non-partial result.
        var isPartialResult = installationResults.Any(x => !x.Item2);
        var successFullInstallationCount = installationResults.Count(x => x.Item2);

        // This query is lazy: it runs again each time it is enumerated, here by Any below and
        // again by whoever reads PotentialPrivate.
        var potentialPrivatePackages = installationResults.Where(x => !x.Item2 && _dependencyExtractor.IsMatch(x.Item1))
            .Select(ParsePackage);

        // Failures the regex cannot parse, such as -e lines, are only logged and are never
        // reported as potential private packages.
        installationResults.Where(x => !x.Item2 && !_dependencyExtractor.IsMatch(x.Item1))
            .ForEach(x =>
            {
                _logger.Info($"Could not process dependency version correctly: {x.Item1}");
            });

        scope.AddDiagnosticBoolValue("IndexUrl", !_pipExtraArgumentsProvider.IndexUrl.IsNullOrEmpty());
        scope.AddDiagnosticBoolValue("ExtraIndexUrl", !_pipExtraArgumentsProvider.ExtraIndexUrl.IsNullOrEmpty());

        if (isPartialResult)
        {
            // Logged when nothing installed, or when no failure could be parsed into a package
            // name.
            if (successFullInstallationCount == 0 || !potentialPrivatePackages.Any())
            {
                _logger.Info($"Could not resolve any dependency for file: {requirementsFilePath}");
            }
        }

        return new InstallationResultDto
        {
            IsPartialResult = isPartialResult,
            PotentialPrivate = potentialPrivatePackages
        };
    }

    private Package ParsePackage((string, bool) result)
    {
        var line = result.Item1;
        var parsedPackage = _dependencyExtractor.Match(line);
        var name = parsedPackage.Groups["package"].Value;
        // A missing version group means the requirement had no pin, so the version is recorded as
        // "latest".
        var version = parsedPackage.Groups["version"].Success ? parsedPackage.Groups["version"].Value : "latest";

        return new Package(name, version);
    }

    private async Task<IEnumerable<(string, bool)>> TryInstallDependenciesOneByOne(IPipCommandExecutor pipCommandExecutor,
        string requirementsFilePath,
        IScanMetadataCollectionScope scope,
        IDictionary<string, string> proxyEnvVars,
        string envName,
        string workingFolder,
        IEnumerable<string> requirementsFile,
        string directoryName,
        string pipAdditionalParameters)
    {
        var installationResults = new List<(string, bool)>();

        foreach (var requirementLine in requirementsFile)
        {
            // Whole-line comments are skipped here because RemoveComments only strips a # that
            // follows whitespace.
            if (string.IsNullOrWhiteSpace(requirementLine) || requirementLine.TrimStart().StartsWith("#"))
            {
                continue;
            }

            var trimmedRequirementLine = RemoveComments(requirementLine);
            // Nested requirement files included with -r are not followed.
            if (trimmedRequirementLine.StartsWith("-r"))
            {
                continue;
            }

            if (trimmedRequirementLine.StartsWith("-i")
                || trimmedRequirementLine.StartsWith("--index-url")
                || trimmedRequirementLine.StartsWith("--extra-index-url"))
            {
                // Index options are not installed; they go to the provider, whose IndexUrl and
                // ExtraIndexUrl feed the diagnostics in TryInstall.
                _pipExtraArgumentsProvider.UpdateArguments(trimmedRequirementLine);

                continue;
            }

            // Editable lines go to pip as written, and all other lines are wrapped in quotes,
            // which is the form the extractor regex expects when failures are parsed.
            var requirementId = trimmedRequirementLine.StartsWith("-e") ?
                trimmedRequirementLine : $"\"{IsLocal(trimmedRequirementLine, directoryName)}\"";

            var result = await pipCommandExecutor.ExecutePipCommand(proxyEnvVars, pipAdditionalParameters, requirementId, workingFolder, envName);

            if (result.ExitCode == 0)
            {
                installationResults.Add(new(requirementId, true));
                continue;
            }

            installationResults.Add(new(requirementId, false));

            // Logs the raw line rather than requirementId, so the message shows what the file
            // contained.
            _logger.Warning($"Cannot install the package specified by '{requirementLine}' at {requirementsFilePath} " +
                                   $"due to an error: {result.Error}");

            scope.AddDiagnosticStringValue("RequirementLineInstallationError", result.Error);
        }

        return installationResults;
    }

    private static string IsLocal(string line, string directoryName)
    {
        if (!EndsWithZip(line) || line.Contains("://"))
        {
            return line;
        }

        return Path.Combine(directoryName, line);
    }

    private static bool EndsWithZip(string file)
    {
        return file.EndsWith(".whl") ||
               file.EndsWith(".tar.gz") ||
               file.EndsWith(".zip");
    }

    private static string RemoveComments(string inputValue)
    {
        #pragma warning disable EITI
        // Strips an inline comment that follows whitespace, so "flask==2.0  # pinned" becomes
        // "flask==2.0", while a # attached to text, such as a URL fragment, is kept.
        var value = Regex.Replace(inputValue, @"\s#.*", string.Empty);
        #pragma warning restore

        return value.Trim();
    }
}
