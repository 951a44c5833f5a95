/*
 * Builds ResolvedDependencyV2 records for Swift packages, filling in the module type, fixed flags
 * and an optional resolved URL.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.SwiftPm
{
    public static class ResolvedDependencyCreatorV2
    {
        /// <summary>
        /// Always sets module type SwiftPm and marks the dependency neither malicious nor illegal.
        /// Children and issue trackers are left null, and resolvedUrl, null by default, is wrapped
        /// in the additional data.
        /// </summary>
        public static ResolvedDependencyV2 CreateSwiftPm(Guid nodeId,
            string name,
            string version,
            bool isDevelopment,
            bool isDirect,
            string resolvedUrl = null)
        {
            // isDevelopment is passed by position after the named isDirect argument, so it must
            // stay in the constructor's matching parameter slot.
            return new ResolvedDependencyV2(nodeId,
                name,
                version,
                isDirect: isDirect,
                isDevelopment,
                ResolvingModuleType.SwiftPm,
                isMalicious: false,
                isIllegal: false,
                additionalData: new ResolvedDependencyAdditionalData
                {
                    ResolvedUrl = resolvedUrl
                },
                children: null,
                issueTrackers: null);
        }
    }
}
