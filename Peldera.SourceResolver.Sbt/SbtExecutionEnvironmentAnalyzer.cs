/*
 * Reports the Sbt execution environment once, and only when the given paths include a file named
 * build.sbt in any letter case; otherwise it returns no environments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Sbt
{
    [ExcludeFromCodeCoverage]
    internal sealed class SbtExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
    {
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        public SbtExecutionEnvironmentAnalyzer(IExtendedLogger logger, IFileSystem fileSystem)
        {
            _logger = logger;
            _fileSystem = fileSystem;
        }

        public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            // Only the file name is compared, so "mod/Build.SBT" matches but "build.sbt.bak" does
            // not.
            var sbtFiles = relativeFilePaths.Where(filePath => _fileSystem.Path.GetFileName(filePath).ToLower().EqualsIgnoreCase("build.sbt")).ToList();

            if (sbtFiles.Any())
            {
                _logger.ExecutionEnvironmentAdded(ExecutionEnvironment.Sbt);
                // One Sbt entry, however many build.sbt files were found.
                return Task.FromResult(ExecutionEnvironment.Sbt.ToSingleItemArray().AsEnumerable());
            }

            return Enumerable.Empty<ExecutionEnvironment>().ToTask();
        }
    }
}
