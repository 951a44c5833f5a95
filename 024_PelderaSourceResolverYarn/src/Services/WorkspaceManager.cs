/*
 * Builds the dependency resolution result for one yarn workspace manifest. The package.json text
 * is parsed, and each declared dependency and dev dependency is mapped to the version pinned in
 * the parsed yarn lock. Packages that failed to install are then appended with their declared
 * versions, and both lists are handed to the resolution service to finish. The scan arguments,
 * read once at construction, decide whether the service builds the old or the new tree. An
 * exception thrown in this work is logged and turned into a result with no dependencies, marked as
 * a general failure and tagged with the workspace file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.DependencyProvider;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.Services;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Yarn.Services
{
    public sealed class WorkspaceManager : IWorkspaceManager
    {
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;

        public WorkspaceManager(IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _logger = logger;
            // Scan arguments are fetched once here and reused by EndResolutionService on every
            // call.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public DependencyResolutionResult GetWorkspaceDependencies(
            IDependencyResolutionService dependencyResolutionService,
            IDictionary<string, YarnPackageLockDependency> yarnLock,
            string workspaceFilePath,
            string workspaceContent,
            IEnumerable<MissingPackage> failedToInstall = null)
        {
            try
            {
                var workspaceFileContent = JsonConvert.DeserializeObject<PackageJsonDto>(workspaceContent);
                // A null deserialization result (for example the text "null") or a manifest with
                // no dependencies section yields an empty list. Entries whose name@range key is
                // absent from the lock are dropped rather than failing the workspace.
                var dependencies = workspaceFileContent?.Dependencies?
                        .Select(d => ResolvedDependency(d, yarnLock))
                        .Where(d => d is not null)
                        .ToList()
                    ?? new List<ResolvedDependencyId>();

                var devDependencies = workspaceFileContent?.DevDependencies?
                        .Select(d => ResolvedDependency(d, yarnLock))
                        .Where(d => d is not null)
                        .ToList()
                    ?? new List<ResolvedDependencyId>();

                // Packages that failed to install carry the version recorded on the missing
                // package, not a lock-resolved version. They are added after the resolved entries.
                if (failedToInstall is not null)
                {
                    AddMissingPackages(failedToInstall, dependencies, devDependencies);
                }

                // The file path is set after the service finishes, so the returned result is tied
                // to this workspace file.
                var resolutionResult = EndResolutionService(dependencyResolutionService, dependencies, devDependencies);
                resolutionResult.PackageManagerFile = workspaceFilePath;
                return resolutionResult;
            }
            catch (Exception exception)
            {
                _logger.Error($"Fail to get workspace dependencies for: {workspaceFilePath}", exception);
                // The service is called with no lists so it still closes its resolution.
                // RemoveAllDependencies then clears anything the result holds, leaving an empty
                // result that carries the failure message and status.
                var resolutionResult = EndResolutionService(dependencyResolutionService);
                resolutionResult.RemoveAllDependencies();
                resolutionResult.PackageManagerFile = workspaceFilePath;
                resolutionResult.Message = "Fail to get workspace dependencies";
                resolutionResult.DependencyResolverStatus = DependencyResolverStatus.GeneralFailure;
                return resolutionResult;
            }
        }

        /// <summary>
        /// Looks up the lock entry by the exact key "name@range" as written in the manifest. For
        /// example, ("lodash", "^4.17.0") looks for "lodash@^4.17.0", and a lock entry with version
        /// 4.17.21 gives an id of lodash 4.17.21. No match returns null, which the caller filters
        /// out.
        /// </summary>
        private ResolvedDependencyId ResolvedDependency(
            KeyValuePair<string, string> dependency,
            IDictionary<string, YarnPackageLockDependency> yarnLock)
        {
            var (name, version) = dependency;
            var dependencyNameWithVersion = $"{name}@{version}";
            if (!yarnLock.TryGetValue(dependencyNameWithVersion, out var lockDependency))
            {
                return null;
            }

            var resolvedDependencyId = new ResolvedDependencyId(name, lockDependency.Version, default);
            return resolvedDependencyId;
        }

        /// <summary>
        /// Routes each failed package into the dev or production list by its IsDev flag. The
        /// caller's lists are changed in place.
        /// </summary>
        private static void AddMissingPackages(
            IEnumerable<MissingPackage> failedToInstall,
            ICollection<ResolvedDependencyId> dependencies,
            ICollection<ResolvedDependencyId> devDependencies)
        {
            foreach (var missingPackage in failedToInstall)
            {
                if (missingPackage.IsDev)
                {
                    devDependencies.Add(new ResolvedDependencyId(missingPackage.Name, missingPackage.Version, default));
                }
                else
                {
                    dependencies.Add(new ResolvedDependencyId(missingPackage.Name, missingPackage.Version, default));
                }
            }
        }

        /// <summary>
        /// Both lists default to null for the failure path. ShouldUseNewTreeStructure picks
        /// EndDependencyResolution; otherwise the old-tree variant receives the same arguments.
        /// </summary>
        private DependencyResolutionResult EndResolutionService(
            IDependencyResolutionService dependencyResolutionService,
            IEnumerable<ResolvedDependencyId> dependencies = null,
            IEnumerable<ResolvedDependencyId> devDependencies = null)
        {
            if (!_scanArguments.ShouldUseNewTreeStructure)
            {
                return dependencyResolutionService.EndDependencyResolutionOldTree(dependencies, devDependencies);
            }

            return dependencyResolutionService.EndDependencyResolution(dependencies, devDependencies);
        }
    }
}
