/*
 * Picks an executor for the first installed Python version in a priority list, or returns null.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal interface IPipCommandExecutorFactory
{
    Task<IPipCommandExecutor?> Create(IScanMetadataCollectionScope internalScope, IEnumerable<PythonVersion> versionsByPriority);
}
