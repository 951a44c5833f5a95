/*
 * Decides whether the Cpan execution environment is needed for a scan. It is added and logged when
 * at least one path has the file name cpanfile or cpanfile.snapshot in any letter case; otherwise
 * an empty set is returned. The result is wrapped in an already completed task, because none of
 * this work is asynchronous.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.Cpan;

[ExcludeFromCodeCoverage]
public class CpanExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public CpanExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        // Any stops at the first matching path, so a long list is not fully scanned once a
        // manifest is found.
        if (GetManifestFiles(relativeFilePaths).Any())
        {
            _logger.ExecutionEnvironmentAdded(ExecutionEnvironment.Cpan);
            return EnumerableExtensions.ToSingleItemArray(ExecutionEnvironment.Cpan).ToTask<IEnumerable<ExecutionEnvironment>>();
        }

        return Enumerable.Empty<ExecutionEnvironment>().ToTask();
    }

    /// <summary>
    /// Matching looks only at the file name, so sub/CPANFILE counts while cpanfile/readme.txt does
    /// not.
    /// </summary>
    private IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths
            .Where(filePath => _fileSystem.Path.GetFileName(filePath)
                                    .EqualsIgnoreCase("cpanfile") ||
                                _fileSystem.Path.GetFileName(filePath)
                                    .EqualsIgnoreCase("cpanfile.snapshot"));
    }
}
