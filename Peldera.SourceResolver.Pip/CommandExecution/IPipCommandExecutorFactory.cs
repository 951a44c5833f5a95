/*
 * Makes a pip executor either for one execution environment or from a folder, file paths and
 * Python versions in priority order. Either overload may return null.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal interface IPipCommandExecutorFactory
{
    Task<IPipCommandExecutor?> Create(ExecutionEnvironment executionEnvironment);

    Task<IPipCommandExecutor?> Create(string? baseDirectory = null, IEnumerable<string>? relativeFilePaths = null, IEnumerable<PythonVersion>? versionsByPriority = null);
}
