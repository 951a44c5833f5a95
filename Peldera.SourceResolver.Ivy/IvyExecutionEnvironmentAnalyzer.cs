/*
 * Decides whether a scan needs the Ivy execution environment, judging only by the candidate file
 * paths. If at least one path has the file name ivy.xml or build.xml, it logs that the Ivy
 * environment was added and returns a sequence holding that single environment; otherwise it
 * returns an empty sequence. No file contents are read, and the work is synchronous, returned as
 * already completed tasks.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using static Peldera.Infra.StringExtensions;
using static Peldera.SourceResolver.Ivy.Constants;

namespace Peldera.SourceResolver.Ivy
{
    [ExcludeFromCodeCoverage]
    internal sealed class IvyExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public IvyExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            if (GetManifestFiles(relativeFilePaths).Any())
            {
                _logger.ExecutionEnvironmentAdded(ExecutionEnvironment.Ivy);

                return Task.FromResult<IEnumerable<ExecutionEnvironment>>(ExecutionEnvironment.Ivy.ToSingleItemArray());
            }

            return Enumerable.Empty<ExecutionEnvironment>().ToTask();
        }

        /// <summary>
        /// Matches on the file name alone, so "a/b/ivy.xml" counts, and a build.xml by itself is
        /// enough to add the environment even though the resolver skips that file.
        /// </summary>
        private IEnumerable<string> GetManifestFiles(
            IEnumerable<string> relativeFilePaths) =>
            relativeFilePaths.Where(filePath =>
                _fileSystem.Path.GetFileName(filePath)
                    .EqualsIgnoreCase(ManifestFileName) ||
                _fileSystem.Path.GetFileName(filePath)
                    .EqualsIgnoreCase(BuildFileName));
    }
}
