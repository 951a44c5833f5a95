/*
 * Reports the Maven execution environment for a scan when at least one given path has the file
 * name pom.xml, and logs the addition; otherwise it returns an empty result.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
internal sealed class MavenExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    [JetBrains.Annotations.NotNull]
    private readonly IExtendedLogger _logger;

    public MavenExecutionEnvironmentAnalyzer(
        IExtendedLogger logger)
    {
        _logger = logger;
    }

    public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        // Any stops at the first matching path, so the remaining paths are not checked.
        if (GetManifests(relativeFilePaths).Any())
        {
            _logger.ExecutionEnvironmentAdded(ExecutionEnvironment.Maven);
            // Task.FromResult wraps the synchronous result because no work is awaited.
            return Task.FromResult<IEnumerable<ExecutionEnvironment>>(ExecutionEnvironment.Maven.ToSingleItemArray());
        }

        return Enumerable.Empty<ExecutionEnvironment>().ToTask();
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        // Only the last path segment is compared, so "a/b/pom.xml" matches while "pom.xml.bak"
        // does not.
        return relativeFilePaths
            .Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("pom.xml"));
    }
}
