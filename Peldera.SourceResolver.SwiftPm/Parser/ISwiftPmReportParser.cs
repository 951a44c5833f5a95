/*
 * ResolveReport takes show-dependencies output and ResolveReportLockFile takes lock file text;
 * both write into the given resolution service.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.SwiftPm.Parser
{
    public interface ISwiftPmReportParser
    {
        void ResolveReport(string swiftReport, IDependencyResolutionService dependencyResolutionService);

        void ResolveReportLockFile(string swiftReport, IDependencyResolutionService dependencyResolutionService);
    }
}
