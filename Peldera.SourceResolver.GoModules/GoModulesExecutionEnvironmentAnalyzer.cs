/*
 * Decides whether the Go modules execution environment applies to a scan. If any of the given
 * relative paths has the file name go.mod or go.sum, compared with EqualsIgnoreCase, it logs the
 * addition and returns GoModules as the single environment; otherwise it returns an empty
 * sequence. Only file names are inspected, so a path such as sub/dir/go.sum matches whatever its
 * directory.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.GoModules;

[ExcludeFromCodeCoverage]
internal sealed class GoModulesExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public GoModulesExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var hasExecutionEnvironment = GetManifestFiles(relativeFilePaths).Any();
        if (hasExecutionEnvironment)
        {
            _logger.ExecutionEnvironmentAdded(ExecutionEnvironment.GoModules);
            return Task.FromResult<IEnumerable<ExecutionEnvironment>>(ExecutionEnvironment.GoModules.ToSingleItemArray());
        }

        return Enumerable.Empty<ExecutionEnvironment>().ToTask();
    }

    private IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        => relativeFilePaths.Where(filePath => _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("go.mod") || _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("go.sum"));
}
