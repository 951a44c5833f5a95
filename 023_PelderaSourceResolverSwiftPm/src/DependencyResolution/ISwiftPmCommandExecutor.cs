/*
 * Contract for running the Swift dependency command for one manifest, recording diagnostics on the
 * given scope and returning the raw command result.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public interface ISwiftPmCommandExecutor
    {
        Task<CommandResult> ExecuteDependencyResolutionCommand(IScanMetadataCollectionScope swiftScope, string manifestFileRelativePath);
    }
}
