/*
 * Builds the final row list for a Poetry project. It runs the tree command and the flat listing
 * command, and fails when either exits non-zero. It then reads versions from the flat listing and
 * development names from pyproject.toml. Only tree rows whose name has a version are kept, with
 * Version and Development set on them, in their original tree order and depth.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac.Core;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Poetry.Models;
using System.IO;
using System.Collections.ObjectModel;

namespace Peldera.SourceResolver.Poetry.Services
{
    public sealed class PoetryDependencyTreeGeneratorService : IPoetryDependencyTreeGeneratorService
    {
        private readonly IPoetryCommandExecutorService _poetryCommandExecutor;
        private readonly IPoetryDependenciesVersionsParserService _poetryDependenciesVersionsParser;
        private readonly IFileSystem _fileSystem;

        public PoetryDependencyTreeGeneratorService(IPoetryCommandExecutorService poetryCommandExecutor,
                                                    IPoetryDependenciesVersionsParserService poetryDependenciesVersionsParser,
                                                    IFileSystem fileSystem)
        {
            _poetryCommandExecutor = poetryCommandExecutor;
            _poetryDependenciesVersionsParser = poetryDependenciesVersionsParser;
            _fileSystem = fileSystem;
        }

        public async Task<IReadOnlyCollection<PoetryTextTreeRow>> GenerateDependencyTree(string workingDirectory)
        {
            // Both commands run, one after the other, before either exit code is checked.
            var commandResultDependenciesTree = await _poetryCommandExecutor.GenerateDependencyTree(workingDirectory);
            var commandResultDependenciesVersion = await _poetryCommandExecutor.GenerateDependenciesVersions(workingDirectory);
            if (commandResultDependenciesTree.ExitCode != 0 || commandResultDependenciesVersion.ExitCode != 0)
            {
                throw new DependencyResolutionException("Poetry dependency tree generator fail to execute command to show dependencies");
            }
            var dependenciesVersions = _poetryDependenciesVersionsParser.ParseDependenciesVersions(commandResultDependenciesVersion.Output);
            var developmentDependencies = await GetDevDependencies(workingDirectory);

            var rows = PoetryTextTreeRow.Parse(commandResultDependenciesTree.Output);
            var listDependencies = new List<PoetryTextTreeRow>();
            foreach (var row in rows)
            {
                // Names must match the map's keys exactly; a tree row with no version entry is
                // dropped.
                if (dependenciesVersions.ContainsKey(row.Name))
                {
                    row.Version = dependenciesVersions[row.Name];
                    // Exact-match lookup in the names collected from the dev-dependencies section.
                    row.Development = developmentDependencies.Contains(row.Name);
                    listDependencies.Add(row);
                }
            }

            return new ReadOnlyCollection<PoetryTextTreeRow>(listDependencies);
        }

        /// <summary>
        /// Collects names from the [tool.poetry.dev-dependencies] section of pyproject.toml in the
        /// working directory. Collection starts after the header line and stops at the next line
        /// beginning with '['. Each line keeps its text before the first '=', trimmed, so pytest =
        /// "^7.0" yields "pytest". Returns an empty list when the header is absent.
        /// </summary>
        private async Task<ICollection<string>> GetDevDependencies(string workingDirectory)
        {
            var pyProjectPath = Path.Combine(workingDirectory, "pyproject.toml");
            var linesPyProject = await _fileSystem.ReadAllLinesAsync(pyProjectPath);
            List<string> developmentDependencies = new();
            var parsingDevSection = false;
            foreach (var line in linesPyProject)
            {
                // Blank and whitespace-only lines are skipped both inside and outside the section.
                if (string.IsNullOrEmpty(line) || string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                if (line.Contains("[tool.poetry.dev-dependencies]"))
                {
                    parsingDevSection = true;
                    continue;
                }
                if (parsingDevSection)
                {
                    if (line.TrimStart().StartsWith('['))
                    {
                        // Only the first dev-dependencies section, up to the next header, is read.
                        break;
                    }
                    var name = line.Split('=').First().Trim();
                    developmentDependencies.Add(name);
                }
            }

            return developmentDependencies;
        }
    }
}
