/*
 * Drives one pip dependency scan. It creates a temporary virtual environment named with a fresh
 * GUID, installs the tree module, and installs the requirements through the single applicable
 * strategy. It then runs the tree command and feeds the parsed rows to the resolution service.
 * After that it records potentially private packages, the final status and which dependencies are
 * direct, using names read from the requirements file. Failures inside the main try block become a
 * status and message on the resolution service instead of being thrown.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Proxy;

namespace Peldera.SourceResolver.Pip.Services;

internal sealed class PipService : IPipService
{
    private readonly IPipProxyBuilder _proxyBuilder;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IPipTextTreeRowParserProvider _pipTextTreeRowParserProvider;
    private readonly IEnumerable<IInstallPipDependenciesStrategy> _installPipDependenciesStrategies;
    private readonly IScanArguments _scanArguments;

    public PipService(
        IScanArgumentsProvider scanArgumentsProvider,
        IPipProxyBuilder proxyBuilder,
        IExtendedLogger logger,
        IEnumerable<IInstallPipDependenciesStrategy> installPipDependenciesStrategies,
        IPipTextTreeRowParserProvider pipTextTreeRowParserProvider,
        IFileSystem fileSystem, IOperatingSystemProvider operatingSystemProvider)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _proxyBuilder = proxyBuilder;
        _logger = logger;
        _installPipDependenciesStrategies = installPipDependenciesStrategies;
        _pipTextTreeRowParserProvider = pipTextTreeRowParserProvider;
        _fileSystem = fileSystem;
        _operatingSystemProvider = operatingSystemProvider;
    }

    public async Task ResolveDependencies(IPipCommandExecutor pipCommandExecutor, IDependencyResolutionService dependencyResolutionService, string requirementsFilePath, IScanMetadataCollectionScope scope)
    {
        using var internalScope = scope.StartNewScope(nameof(PipService));
        
        // The factory returns null when no Python version is installed, so this case is reported
        // as a message and the scan ends early.
        if (pipCommandExecutor == null)
        {
            _logger.Error("No Pip package manager is installed");
            dependencyResolutionService.SetMessage("No Pip package manager is installed");
            return;
        }
        
        // Stays null when the scan has no proxies; otherwise it holds at most the https_proxy
        // variable.
        var proxyEnvVars = _scanArguments.Proxies.IsNullOrEmpty() ? null : _proxyBuilder.GetProxy(_scanArguments.Proxies);
        // The property yields a new GUID on each read, so it is read once and the same name serves
        // both the env and its folder.
        var envName = GenerateVirtualEnvName;
        var workingFolder = Path.GetTempPath();

        // This call sits before the try, so its exception reaches the caller instead of being
        // turned into a status.
        await pipCommandExecutor.CreateVirtualEnv(envName, workingFolder);

        DisposableFolder? envFolder = null;
        try
        {
            // The workingFolder/envName folder is wrapped so that finally disposes it whether
            // resolution succeeds or fails.
            envFolder = CreateEnvFolder(workingFolder, envName);

            var installationResult = await TryToInstallDependencies(pipCommandExecutor, requirementsFilePath, proxyEnvVars, envName, workingFolder, internalScope);

            await ResolveDependencies(pipCommandExecutor, dependencyResolutionService, requirementsFilePath,
                envName, workingFolder, installationResult);
        }
        catch (PackageManagerException ex)
        {
            // Package manager exceptions carry their own status; any other exception maps to
            // UnexpectedError, and both set a message with the same prefix.
            ex.Log(_logger);
            dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
            dependencyResolutionService.SetMessage("Pip package manager failed - " + ex.Message);
        }
        catch (Exception ex)
        {
            _logger.Error("PipDependencyResolver failed.", ex);
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnexpectedError);
            dependencyResolutionService.SetMessage("Pip package manager failed - " + ex.Message);
        }
        finally
        {
            envFolder?.Dispose();
        }
    }

    private async Task<InstallationResultDto> TryToInstallDependencies(IPipCommandExecutor pipCommandExecutor, string requirementsFilePath, IDictionary<string, string> proxyEnvVars,
        string envName, string workingFolder, IScanMetadataCollectionScope internalScope)
    {
        // The tree module is installed before any requirements, and its failure throws
        // PrerequisiteException into the caller's catch.
        await pipCommandExecutor.InstallPipDependencyTreeModule(proxyEnvVars, envName, workingFolder);

        // Without a Pip entry the parameters stay null and are passed on as null.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Pip, out string pipAdditionalParameters);

        // Single throws unless exactly one strategy reports that it can install; the caller
        // catches that exception as unexpected.
        var strategy = _installPipDependenciesStrategies.Single(strategy => strategy.CanInstall());

        return await strategy.TryInstall(pipCommandExecutor, requirementsFilePath, envName, workingFolder, internalScope, proxyEnvVars, pipAdditionalParameters);
    }

    private async Task ResolveDependencies(IPipCommandExecutor pipCommandExecutor, IDependencyResolutionService dependencyResolutionService,
        string requirementsFilePath, string envName, string workingFolder, InstallationResultDto installationResult)
    {
        // A non-zero exit from the tree command throws BuildDependenciesHierarchyException, which
        // skips every step below.
        var dependencyTreeResolveResult = await pipCommandExecutor.ResolveDependencies(envName, workingFolder);

        var dependencyServiceResolutionResult = new DependencyServiceResolutionResult<PipTextTreeRow>
        {
            Dependencies = _pipTextTreeRowParserProvider.Parse(dependencyTreeResolveResult.Output),
            IsPartialResult = installationResult.IsPartialResult,
            ManifestFileRelativePath = requirementsFilePath
        };
        _pipTextTreeRowParserProvider.ResolveTreeDependencies(dependencyServiceResolutionResult, dependencyResolutionService);

        dependencyResolutionService.AddPotentialPrivatePackage(installationResult.PotentialPrivate);

        // The status is CompletedWithErrors whenever the installation was partial, even though the
        // tree itself was resolved.
        var status = installationResult.IsPartialResult
            ? DependencyResolverStatus.CompletedWithErrors
            : DependencyResolverStatus.Completed;
        dependencyResolutionService.SetDependencyResolverStatus(status);

        var packageNames = await GetPackageNames(requirementsFilePath);
        HashSet<string> requirementsPackagesNames = packageNames.ToHashSet();
        // Direct marking runs after the tree is resolved so the dependencies exist. Names compare
        // with the default string comparer, so matching is case-sensitive, and the HashSet drops
        // duplicates.
        dependencyResolutionService.MarkDependenciesAsDirect(dependency => requirementsPackagesNames.Contains(((Package)dependency.Id).Name));
    }

    private async Task<IEnumerable<string>> GetPackageNames(string requirementsFilePath)
    {
        var lines = await _fileSystem.ReadAllLinesAsync(requirementsFilePath);
        // Example: "requests[extra]>=2.0  # note" loses its comment, is trimmed, passes the '-'
        // filter and keeps its leading run of letters, digits, '.', '_' and '-', giving
        // "requests". Lines such as "-r other.txt", and blank or comment-only lines, yield
        // nothing.
        var packageNames = lines
            .Select(line => line.Split('#')[0].Trim())
            .Where(line => line.Length > 0 && !line.StartsWith("-"))
            .Select(line => new string(line.TakeWhile(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-').ToArray()))
            .Where(name => name.Length > 0)
            .ToList();
        return packageNames;
    }

    private DisposableFolder CreateEnvFolder(string workingFolder, string envName)
    {
        return new DisposableFolder(Path.Combine(workingFolder, envName), _logger, _operatingSystemProvider);
    }

    private static string GenerateVirtualEnvName => Guid.NewGuid().ToString();
}
