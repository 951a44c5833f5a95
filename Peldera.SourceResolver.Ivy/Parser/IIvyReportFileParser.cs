/*
 * Defines a single-method contract that takes a dependency resolution service and a report-files
 * directory path, returning nothing.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy.Parser
{
    public interface IIvyReportFileParser
    {
        void ResolveReportFile(IDependencyResolutionService dependencyResolutionService, string ivyReportFilesDir);
    }
}
