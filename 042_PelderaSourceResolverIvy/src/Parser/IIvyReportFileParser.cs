/*
 * Contract for feeding dependencies read from a folder of Ivy reports into a resolution service.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy.Parser;

public interface IIvyReportFileParser
{
    public void ResolveReportFileNewTree(IDependencyResolutionService dependencyResolutionService, string ivyReportFilesDir);
}
