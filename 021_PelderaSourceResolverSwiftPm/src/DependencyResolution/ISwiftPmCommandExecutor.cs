/*
 * Contract for running SwiftPM dependency resolution for one project-relative manifest path and
 * returning the raw command result.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution;

public interface ISwiftPmCommandExecutor
{
    Task<CommandResult> ExecuteDependencyResolutionCommand(IScanMetadataCollectionScope swiftScope,
        string manifestFileRelativePath);
}
