/*
 * Resolves the dependency tree of a pip requirements file. It takes the first Python version in
 * the caller's priority list whose pip tool is installed and has that tool resolve the file. The
 * resulting text-tree rows go into the shared dependency resolution service, which holds the state
 * for one run: each run resets it, records the file and module type, and ends with a status and
 * message in either the new or the old tree shape. Packages named in the requirements file are
 * then marked as direct, and failures become a status and message rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Autofac.Features.Indexed;

namespace Peldera.SourceResolver.Pip
{
    public sealed class PipDependencyResolver : IDependencyResolver
    {
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IIndex<PythonVersion, IPipServiceFactory> _pipServiceFactories;

        public PipDependencyResolver(
            IIndex<PythonVersion, IPipServiceFactory> pipServiceFactories,
            IDependencyResolutionService dependencyResolutionService,
            IScanArgumentsProvider scanArgumentsProvider,
            IExtendedLogger logger)
        {
            _logger = logger;
            _pipServiceFactories = pipServiceFactories;
            // Scan arguments are read once here, and EndDependencyResolution uses them later to
            // choose the tree shape.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _dependencyResolutionService = dependencyResolutionService;
        }

        public Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            return BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);
        }

        /// <summary>
        /// Does the same work as ResolveDependencies, with only the parameter order changed.
        /// </summary>
        public Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            return BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);
        }

        private async Task<DependencyResolutionResult> BuildResolutionResult(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope(nameof(PipDependencyResolver));
            var requirementFilePath = Path.Combine(baseDirectory, relativeFilePath);

            // Reset must come first because the service keeps state between runs. The NotResolved
            // status set here is what an early return reports.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Python);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NotResolved);

            // This runs before the try block, so an exception thrown while choosing a tool, such
            // as a failed cast in GetPipConfigs, reaches the caller instead of becoming a status.
            var (pipService, pythonSelectedVersion) = await GetPipConfigs(internalScope, resolveOptions);

            // No version in the priority list had an installed tool, so the result carries
            // NotResolved and this message.
            if (pipService is null)
            {
                _logger.Error("No Pip package manager is installed");
                _dependencyResolutionService.SetMessage("No Pip package manager is installed");
                return EndDependencyResolution();
            }

            internalScope.AddDiagnosticStringValue("pythonSelectedVersion", pythonSelectedVersion.ToString());

            try
            {
                var (packages, cycleExists) = await pipService.ResolveDependencies(requirementFilePath, scope);

                TextTreeDependencyResolverV2<PipTextTreeRow>.ResolveTreeDependencies(
                    packages,
                    _dependencyResolutionService);

                _dependencyResolutionService.SetDependencyResolverStatus(
                    cycleExists ? DependencyResolverStatus.ResolvedWithCyclicDependencies : DependencyResolverStatus.Resolved);

                // The file is read only after a successful resolution. Both sides are normalized
                // the same way, so Foo_Bar in the file matches a resolved foo-bar.
                var requirementsPackagesNames = GetPackageNames(requirementFilePath).ToHashSet();

                _dependencyResolutionService.MarkDependenciesAsDirect(resolvedDependency => requirementsPackagesNames.Contains(NormalizePackageName(resolvedDependency.Id.Name)));
            }
            catch (PackageManagerException exception)
            {
                // PackageManagerException carries its own status, which is passed through, while
                // any other exception maps to ResolveFailed.
                exception.Log(_logger);
                _dependencyResolutionService.SetDependencyResolverStatus(exception.Status);
                _dependencyResolutionService.SetMessage($"Pip package manager failed - {exception.Message}");
            }
            catch (Exception exception)
            {
                _logger.Error("PipDependencyResolver failed.", exception);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ResolveFailed);
                _dependencyResolutionService.SetMessage($"Pip package manager failed - {exception.Message}");
            }
            finally
            {
                // The service from GetPipConfigs is owned here and is disposed on every path past
                // the null check, whether resolution succeeded or failed.
                pipService.Dispose();
            }

            return EndDependencyResolution();
        }

        private DependencyResolutionResult EndDependencyResolution()
        {
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Tries versions in VersionsByPriority order and returns the first service whose
        /// IsInstalled check passes, leaving its disposal to the caller. Services that fail the
        /// check are disposed at once. When none is installed, it returns a null service paired
        /// with Python3, and that version is never used because the caller stops at the null check.
        /// </summary>
        private async Task<(IPipService pipService, PythonVersion pythonVersion)> GetPipConfigs(
            IScanMetadataCollectionScope internalScope,
            ResolveOptions resolveOptions)
        {
            // This is a direct cast, so options of any other type throw InvalidCastException.
            var pipResolveOptions = (PipResolveOptions)resolveOptions;
            var resolveVersions = pipResolveOptions.VersionsByPriority;

            internalScope.AddDiagnosticNumericValue("resolveVersionsCount", resolveVersions.Count());

            foreach (var pythonVersion in resolveVersions)
            {
                var pipService = _pipServiceFactories[pythonVersion].Create();

                if (await pipService.IsInstalled())
                {
                    return (pipService, pythonVersion);
                }

                _logger.Info($"No installed tool was found for Python {pythonVersion}, trying the fallback...");
                pipService.Dispose();
            }

            return (null, PythonVersion.Python3);
        }

        /// <summary>
        /// Text after '#' and after ';' is dropped, and the name then ends at the first version
        /// operator, bracket, whitespace, '@', '(' or ','. For example, requests[security]&gt;=2.0
        /// ; python_version&lt;'3' # web becomes requests, and blank or comment-only lines are
        /// filtered out.
        /// </summary>
        private static IEnumerable<string> GetPackageNames(string requirementsFilePath)
        {
            var lines = File.ReadAllLines(requirementsFilePath);
            return lines
                .Select(line => line.Split('#')[0].Split(';')[0].Trim())
                .Select(line => Regex.Split(line, @"[<>=!~\[\s@(,]")[0])
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(NormalizePackageName)
                .ToList();
        }

        /// <summary>
        /// Lowercases the name and collapses each run of '-', '_' and '.' into one '-', so
        /// Foo__Bar.Baz becomes foo-bar-baz. A null name becomes an empty string.
        /// </summary>
        private static string NormalizePackageName(string name)
        {
            return Regex.Replace(name ?? string.Empty, @"[-_.]+", "-").ToLowerInvariant();
        }
    }
}
