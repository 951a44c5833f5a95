/*
 * Yields a pip executor for the first Python version, in the given priority order, whose tool is
 * installed, or null when none is.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.Services;

internal interface IPipCommandExecutorFactory
{
    Task<IPipCommandExecutor?> Create(IScanMetadataCollectionScope internalScope, IEnumerable<PythonVersion> versionsByPriority);
}
