/*
 * Combines a project's scan context with its scan arguments and private dependency details,
 * exposing path and arguments as a deconstructable pair.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

public interface IProjectContext : IScanContext
{
    IScanArguments ScanArguments { get; }

    IPrivateDependencyInfo PrivateDependencyInfo { get; }

    /// <summary>
    /// Having this Deconstruct method lets callers write var (path, args) = context.
    /// </summary>
    void Deconstruct(out string projectPath, out IScanArguments scanArguments);
}
