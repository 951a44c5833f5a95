/*
 * Resolves Pip dependencies for a requirements manifest by installing it into a throwaway virtual
 * environment under the system temp folder and reading back the dependency tree. The public
 * ResolveDependencies checks for an executor, builds proxy variables and creates the env, then
 * TryToInstallDependencies installs the tree module and hands package installation to the single
 * strategy that reports it can install. The private ResolveDependencies parses the tree output,
 * passes the rows to the resolution service, sets the status, and marks as direct each package
 * whose name appears in the manifest. Failures after the env is created end up as a status and
 * message on the resolution service; the env folder and the metadata scope are disposed in finally
 * blocks.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Proxy;

namespace Peldera.SourceResolver.Pip.DependencyResolution
{
    internal sealed class RequirementsResolution : IPipResolutionService
    {
        /// <summary>
        /// Exactly one strategy must report CanInstall as true, because Single throws when none or
        /// several match; that exception is caught in ResolveDependencies and reported as
        /// ExecutionFailure.
        /// </summary>
        private readonly IEnumerable<IInstallPipDependenciesStrategy> _installPipDependenciesStrategies;
        private readonly IPipTextTreeRowParserProvider _pipTextTreeRowParserProvider;
        private readonly IOperatingSystemProvider _operatingSystemProvider;
        private readonly IPipProxyBuilder _proxyBuilder;
        /// <summary>
        /// Read once at construction, so proxies and additional pip parameters stay fixed for the
        /// lifetime of this instance.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        public RequirementsResolution(
            IEnumerable<IInstallPipDependenciesStrategy> installPipDependenciesStrategies,
            IPipTextTreeRowParserProvider pipTextTreeRowParserProvider,
            IOperatingSystemProvider operatingSystemProvider,
            IScanArgumentsProvider scanArgumentsProvider,
            IPipProxyBuilder proxyBuilder,
            IExtendedLogger logger,
            IFileSystem fileSystem)
        {
            _installPipDependenciesStrategies = installPipDependenciesStrategies;
            _pipTextTreeRowParserProvider = pipTextTreeRowParserProvider;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _operatingSystemProvider = operatingSystemProvider;
            _proxyBuilder = proxyBuilder;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public async Task ResolveDependencies(
            IDependencyResolutionService dependencyResolutionService,
            IPipCommandExecutor pipCommandExecutor,
            IScanMetadataCollectionScope scope,
            string manifestFilePath)
        {
            // The child scope is disposed in the outer finally, which also covers the early return
            // below.
            var internalScope = scope.StartNewScope("RequirementsResolution");
            try
            {
                // A missing executor means no pip was found: only a message is set, the status is
                // left untouched, and no env is created.
                if (pipCommandExecutor == null)
                {
                    dependencyResolutionService.SetMessage("No Pip package manager is installed");
                    _logger.Error("No Pip package manager is installed");
                    return;
                }

                // Null when no proxies are configured; otherwise the builder's dictionary is
                // passed to every pip command below.
                var proxyEnvVars = _scanArguments.Proxies.IsNullOrEmpty()
                    ? null
                    : _proxyBuilder.GetProxy(_scanArguments.Proxies);
                // A new GUID per scan keeps env directories in the shared temp folder apart.
                var envName = GenerateVirtualEnvName;
                var workingFolder = Path.GetTempPath();
                // This call sits outside the inner try, so an exception here leaves the method
                // instead of being turned into a status, and no env folder wrapper exists yet.
                await pipCommandExecutor.CreateVirtualEnv(envName, workingFolder);
                DisposableFolder envFolder = null;

                try
                {
                    // The wrapper is created before any installation, so the finally below
                    // disposes it even when installation or tree generation fails.
                    envFolder = CreateEnvFolder(workingFolder, envName);
                    var installationResult = await TryToInstallDependencies(internalScope, proxyEnvVars,
                        pipCommandExecutor,
                        manifestFilePath, workingFolder, envName);
                    await ResolveDependencies(
                        dependencyResolutionService,
                        installationResult,
                        pipCommandExecutor,
                        manifestFilePath,
                        workingFolder,
                        envName);
                }
                catch (PackageManagerException packageManagerException)
                {
                    // Package manager exceptions carry their own status, which is passed straight
                    // to the service.
                    packageManagerException.Log(_logger);
                    dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);
                    dependencyResolutionService.SetMessage($"Pip package manager failed - {packageManagerException.Message}");
                }
                catch (Exception e)
                {
                    // Any other exception is reported as ExecutionFailure.
                    _logger.Warning("RequirementsResolution failed.", e);
                    dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ExecutionFailure);
                    dependencyResolutionService.SetMessage($"Pip package manager failed - {e.Message}");
                }
                finally
                {
                    envFolder?.Dispose();
                }
            }
            finally
            {
                internalScope?.Dispose();
            }
        }

        private async Task<InstallationResultDto> TryToInstallDependencies(
            IScanMetadataCollectionScope internalScope,
            IDictionary<string, string> proxyEnvVars,
            IPipCommandExecutor pipCommandExecutor,
            string requirementsFilePath,
            string workingFolder,
            string envName)
        {
            // The tree module is installed first; the same env name and folder are then reused for
            // package installation and for GenerateDependencyTree.
            await pipCommandExecutor.InstallPipDependencyTreeModule(proxyEnvVars, envName, workingFolder);
            // When no additional arguments exist for DependencyType.Pip, pipAdditionalParameters
            // stays null and is passed on as null.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Pip, out var pipAdditionalParameters);
            // The returned result says whether installation was partial and lists potential
            // private packages, both used when resolving.
            var installationResult = await _installPipDependenciesStrategies.Single(strategy =>
                    strategy.CanInstall())
                .TryInstall(envName, workingFolder, requirementsFilePath, pipAdditionalParameters, internalScope,
                    pipCommandExecutor, proxyEnvVars);
            return installationResult;
        }

        private async Task ResolveDependencies(
            IDependencyResolutionService dependencyResolutionService,
            InstallationResultDto installationResult,
            IPipCommandExecutor pipCommandExecutor,
            string requirementsFilePath,
            string workingFolder,
            string envName)
        {
            // The tree is generated for the whole env without a project name, so it includes
            // everything installed there, not only the manifest's entries.
            var listCommandOutput = await pipCommandExecutor.GenerateDependencyTree(envName, workingFolder);
            var resolvedDependencies = _pipTextTreeRowParserProvider.Parse(listCommandOutput.Output);
            var resolutionResult = new DependencyServiceResolutionResult<PipTextTreeRow>
            {
                Dependencies = resolvedDependencies,
                IsPartialResult = installationResult.IsPartialResult,
                ManifestFileRelativePath = requirementsFilePath,
            };

            // Rows are handed to the resolution service here, before the status is set and before
            // direct dependencies are marked below.
            _pipTextTreeRowParserProvider.ResolveTreeDependencies(resolutionResult, dependencyResolutionService);

            dependencyResolutionService.AddPotentialPrivatePackage(installationResult.PotentialPrivate, null);

            // A partial install still reports the parsed tree, but with PartialSuccess instead of
            // Success.
            var status = installationResult.IsPartialResult
                ? DependencyResolverStatus.PartialSuccess
                : DependencyResolverStatus.Success;
            dependencyResolutionService.SetDependencyResolverStatus(status);

            // The manifest is read a second time only to learn which names are top-level
            // requirements.
            var packages = await GetPackageNames(requirementsFilePath);

            // HashSet<string> compares ordinally, so a manifest name matches a tree name only when
            // spelling and case are identical.
            var requirementsPackagesNames = packages.ToHashSet();

            dependencyResolutionService.MarkDependenciesAsDirect(resolvedDependency =>
                requirementsPackagesNames.Contains(resolvedDependency.Id.Name));
        }

        /// <summary>
        /// Each non-blank line becomes the trimmed text before its first '=', '&lt;', '&gt;', '!',
        /// '~' or ';'. Example: "requests&gt;=2.0; python_version&gt;'3'" gives "requests", and
        /// "pkg[extra]==1" gives "pkg[extra]". Lines without those characters, such as "-r
        /// other.txt", are kept whole after trimming.
        /// </summary>
        private async Task<IEnumerable<string>> GetPackageNames(string requirementsFilePath)
        {
            var packageNames = (await _fileSystem.ReadAllLinesAsync(requirementsFilePath))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split(new[] { '=', '<', '>', '!', '~', ';' })[0].Trim())
                .ToList();
            return packageNames;
        }

        private DisposableFolder CreateEnvFolder(
            string workingFolder,
            string envName)
        {
            return new DisposableFolder(
                Path.Combine(workingFolder, envName),
                _logger,
                _operatingSystemProvider);
        }

        /// <summary>
        /// A property, so every read returns a new GUID; callers read it once and keep the value.
        /// </summary>
        private static string GenerateVirtualEnvName => Guid.NewGuid().ToString();
    }
}
