/*
 * Extends the scan context with its scan arguments and a deconstruction into project path and scan
 * arguments.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

public interface IProjectContext : IScanContext
{
    ScanArguments ScanArguments { get; }
    void Deconstruct(out string projectPath, out ScanArguments scanArguments);
}
