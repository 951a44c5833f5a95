/*
 * Produces the tree rows for a Poetry project. It runs the tree listing and the flat listing, then
 * gives each tree row the version from the flat listing and a development flag read from
 * pyproject.toml. Both commands run before either exit code is checked, and the manifest is read
 * only after both have succeeded, using the scan's cancellation token.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Poetry.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using System.Collections.ObjectModel;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Poetry.Services;

public sealed class PoetryDependencyTreeGeneratorService : IPoetryDependencyTreeGeneratorService
{
    private readonly IPoetryCommandExecutorService _poetryCommandExecutor;
    private readonly IPoetryDependenciesVersionsParserService _poetryDependenciesVersionsParser;
    private readonly IFileSystem _fileSystem;
    private readonly CancellationTokenContext _cancellationToken;

    public PoetryDependencyTreeGeneratorService(
        IPoetryCommandExecutorService poetryCommandExecutor,
        IPoetryDependenciesVersionsParserService poetryDependenciesVersionsParser,
        IFileSystem fileSystem,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        _poetryCommandExecutor = poetryCommandExecutor;
        _poetryDependenciesVersionsParser = poetryDependenciesVersionsParser;
        _fileSystem = fileSystem;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task<IReadOnlyCollection<PoetryTextTreeRow>> GenerateDependencyTree(
        string workingDirectory,
        ExecutionEnvironment executionEnvironment)
    {
        // The two commands run one after the other, not in parallel.
        var commandResultDependenciesTree =
            await _poetryCommandExecutor.GenerateDependencyTree(workingDirectory, executionEnvironment);
        var commandResultDependenciesVersions =
            await _poetryCommandExecutor.GenerateDependenciesVersions(workingDirectory, executionEnvironment);

        // A non-zero exit from either listing fails the whole generation, and the message does not
        // say which one failed.
        if (commandResultDependenciesTree.ExitCode != 0
            || commandResultDependenciesVersions.ExitCode != 0)
        {
            throw new GenerateDependencyTreeFailureException(
                "Poetry dependency tree generator fail to execute command to show dependencies",
                ResolvingModuleType.PoetryFile);
        }

        var dependenciesVersions = _poetryDependenciesVersionsParser
            .ParseDependenciesVersions(commandResultDependenciesVersions.Output);

        // The manifest must exist in the working directory; a missing file surfaces as the file
        // system's exception.
        var devDependencies = await GetDevDependencies(workingDirectory);

        var parsedTree = PoetryTextTreeRow.Parse(commandResultDependenciesTree.Output);
        var trees = new List<PoetryTextTreeRow>();
        foreach (var row in parsedTree)
        {
            // Rows whose name is absent from the flat listing are dropped. The lookup is exact and
            // case-sensitive, so a tree row "Requests" would not match a listed "requests".
            if (dependenciesVersions.ContainsKey(row.Name))
            {
                row.Version = dependenciesVersions[row.Name];
                // Development is set by name alone, so a package that is also reached through a
                // main dependency is still marked as development if it is listed in the dev
                // section.
                row.Development = devDependencies.Contains(row.Name);
                trees.Add(row);
            }
        }

        return new ReadOnlyCollection<PoetryTextTreeRow>(trees);
    }

    /// <summary>
    /// Collects names from the [tool.poetry.dev-dependencies] table only, using a line scan rather
    /// than a TOML parser.
    /// </summary>
    private async Task<ICollection<string>> GetDevDependencies(string workingDirectory)
    {
        var pyProjectFilePath = _fileSystem.Path.Combine(workingDirectory, Constants.ManifestFileName);
        var pyProjectLines = await _fileSystem.File.ReadAllLinesAsync(pyProjectFilePath, _cancellationToken.ScanCombinedCancellationToken);
        var devDependencies = new List<string>();
        var isDevDependencySection = false;

        foreach (var line in pyProjectLines)
        {
            // Blank lines neither end the section nor add a name.
            if (string.IsNullOrEmpty(line) || string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Uses Contains rather than equality, so the header is found even with surrounding
            // whitespace or a trailing comment.
            if (line.Contains("[tool.poetry.dev-dependencies]"))
            {
                isDevDependencySection = true;
            }
            else if (isDevDependencySection)
            {
                // The next table header ends both the section and the scan.
                if (line.TrimStart().StartsWith('['))
                {
                    break;
                }

                // The key is the text before the first "=", trimmed; for example, pytest = "..."
                // gives "pytest".
                var splitLine = line.Split('=');
                var dependency = splitLine.First().Trim();
                devDependencies.Add(dependency);
            }
        }

        return devDependencies;
    }
}
