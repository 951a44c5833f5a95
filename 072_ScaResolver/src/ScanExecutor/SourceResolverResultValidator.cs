/*
 * Extension check that reports whether any package manager file in a resolver result failed to
 * resolve. It logs a warning with each such file and its status. An empty result list returns
 * false.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace ScaResolver.ScanExecutor;

public static class SourceResolverResultValidator
{
    public static bool SourceResolverResultIsIncomplete(this SourceResolverResult result, IExtendedLogger logger)
    {
        var filesWithErrors = new List<string>();
        foreach (var resolutionResult in result.DependencyResolutionResults)
        {
            if (ValidResolverStatus(resolutionResult.DependencyResolverStatus))
            {
                logger.Warning($"The {resolutionResult.PackageManagerFile} file has a resolution error [{resolutionResult.DependencyResolverStatus}]");
                filesWithErrors.Add(resolutionResult.PackageManagerFile);
            }
        }

        return !filesWithErrors.IsNullOrEmpty();
    }
        
    /// <summary>
    /// The four success statuses return false, while any other status returns true. For example,
    /// SuccessDisableTransitives reaches the default arm and compares unequal to itself as false.
    /// </summary>
    private static bool ValidResolverStatus(DependencyResolverStatus dependencyResolverStatus)
    {
        return dependencyResolverStatus switch
        {
            DependencyResolverStatus.Success => false,
            DependencyResolverStatus.SuccessNpmCipFile => false,
            DependencyResolverStatus.SuccessIncompleteIndirectDependencies => false,
            _ => dependencyResolverStatus != DependencyResolverStatus.SuccessDisableTransitives
        };
    }
}
