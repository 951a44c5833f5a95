/*
 * Resolves pip dependencies from a requirements file inside a throwaway virtual environment.
 * ResolveDependencies builds the proxy variables and a GUID-named venv. TryToInstallDependencies
 * then installs the tree and graphviz modules and runs the install strategies by priority until
 * one succeeds. ResolveGraphDependencies passes the generated graph and the requirements package
 * names to the graph parser and sets the final status. Exceptions raised by this work become a
 * status and a message on the resolution service, and the venv folder wrapper is disposed once it
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Parsers;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

namespace Peldera.SourceResolver.Pip.DependencyResolution
{
  internal sealed class RequirementsResolution : IPipResolutionService
  {
    /// <summary>
    /// Every registered install strategy; each call orders them by Priority and filters them by
    /// CanInstall.
    /// </summary>
    private readonly IEnumerable<IInstallPipDependenciesStrategy> _installPipDependenciesStrategies;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IPipOutputGraphParser _outputGraphParser;
    private readonly IPipRequirementsParser _requirementsParser;
    /// <summary>
    /// Taken once in the constructor; its combined token bounds the strategy loop and the
    /// requirements file read.
    /// </summary>
    private readonly CancellationTokenContext _cancellationToken;
    private readonly IScanArguments _scanArguments;
    private readonly PackageManagersDomain.ProxyBuilder.IProxyBuilder _proxyBuilder;
    private readonly string _temporaryFilesPath;
    private readonly Logging.Abstractions.Interfaces.IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public RequirementsResolution(IEnumerable<IInstallPipDependenciesStrategy> installPipDependenciesStrategies,
      ICancellationTokenProvider cancellationTokenProvider,
      IOperatingSystemProvider operatingSystemProvider,
      IProjectContextProvider projectContextProvider,
      IPipRequirementsParser requirementsParser,
      IPipOutputGraphParser outputGraphParser,
      PackageManagersDomain.ProxyBuilder.IProxyBuilder proxyBuilder,
      Logging.Abstractions.Interfaces.IExtendedLogger logger,
      IFileSystem fileSystem)
    {
      IProjectContext projectContext = projectContextProvider.GetProjectContext();
      _temporaryFilesPath = projectContext.TemporaryFilesPath;
      _scanArguments = projectContext.ScanArguments;
      _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
      _installPipDependenciesStrategies = installPipDependenciesStrategies;
      _operatingSystemProvider = operatingSystemProvider;
      _outputGraphParser = outputGraphParser;
      _requirementsParser = requirementsParser;
      _proxyBuilder = proxyBuilder;
      _fileSystem = fileSystem;
      _logger = logger;
    }

    public async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, IPipCommandExecutor commandExecutor, string baseDirectory, string manifestFilePath)
    {
      // With no executor the method only records a message and logs; it sets no resolver status
      // and creates no venv.
      if (commandExecutor == null)
      {
        dependencyResolutionService.SetMessage("No Pip package manager is installed");
        _logger.Error("No Pip package manager is installed");

        return;
      }

      string proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies, false);

      // The proxy reaches pip as an https_proxy variable only when one was built; an empty or null
      // proxy leaves this map null for every call.
      Dictionary<string, string> proxyEnvVars = string.IsNullOrEmpty(proxy)
        ? null
        : new Dictionary<string, string> { { "https_proxy", proxy } };

      // A new GUID per call, so each resolution gets its own venv folder under the temporary files
      // path.
      var venvName = GenerateVirtualEnvName;
      var venvPath = _fileSystem.Path.Combine(_temporaryFilesPath, venvName);
      // The manifest's folder under baseDirectory, e.g. "app/requirements.txt" with base "/src"
      // gives "/src/app"; a null directory name falls back to baseDirectory itself.
      string workingFolder = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty);
      DisposableFolder? envFolder = null;

      try
      {
        await commandExecutor.CreateVirtualEnv(venvPath, workingFolder);

        // Wrapped only after CreateVirtualEnv returns, so a failed creation leaves envFolder null
        // and the finally block has nothing to dispose.
        envFolder = CreateEnvFolder(venvPath);

        // Installation must come first, because the graph is generated from what is installed in
        // this venv.
        var installationResult = await TryToInstallDependencies(proxyEnvVars, commandExecutor, manifestFilePath, baseDirectory, venvPath);

        await ResolveGraphDependencies(dependencyResolutionService, installationResult, commandExecutor, manifestFilePath, baseDirectory, venvPath);
      }
      catch (PackageManagerException packageManagerException)
      {
        // A PackageManagerException keeps its own status; any other exception maps to FAILED
        // below.
        packageManagerException.Log(_logger);

        dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);

        dependencyResolutionService.SetMessage($"Pip package manager failed - {packageManagerException.Message}");
      }
      catch (Exception ex)
      {
        _logger.Warning("RequirementsResolution failed.", ex);

        dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FAILED);

        dependencyResolutionService.SetMessage($"Pip package manager failed - {ex.Message}");
      }
      finally
      {
        envFolder?.Dispose();
      }
    }

    /// <summary>
    /// Tries the strategies lazily, one at a time, in ascending Priority order. The first
    /// successful result ends the loop, so later strategies never run. If none succeeds, the last
    /// failed attempt is returned, or its exception is thrown when it has one. If no strategy
    /// passes CanInstall, null is returned.
    /// </summary>
    private async Task<InstallationResultDto> TryToInstallDependencies(IDictionary<string, string> proxyEnvVars, IPipCommandExecutor commandExecutor, string requirementsFilePath, string baseDirectory, string venvPath)
    {
      await commandExecutor.InstallPipDependencyTreeModule(proxyEnvVars, venvPath, baseDirectory);
      await commandExecutor.InstallGraphvizModule(proxyEnvVars, venvPath, baseDirectory);

      // Extra pip parameters keyed by DependencyType.Pip; when absent, null is passed to every
      // strategy.
      _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Pip, out string? pipAdditionalParameters);

      // Reassigned for each attempted strategy, so after the loop it holds the most recent
      // attempt, the fallback when no result succeeds.
      InstallationResultDto? lastResult = null;
      var result = await _installPipDependenciesStrategies
        .OrderBy(x => x.Priority)
        .Where(strategy => strategy.CanInstall())
        .ToAsyncEnumerable()
        .SelectAwait(async strategy => lastResult = await strategy.TryInstall(venvPath, baseDirectory, requirementsFilePath, pipAdditionalParameters, commandExecutor, proxyEnvVars))
        .FirstOrDefaultAsync(installResult => installResult.IsSuccess, _cancellationToken.ScanCombinedCancellationToken) ?? lastResult;

      // A failed result without an exception is returned instead of thrown.
      if (result is { IsSuccess: false, Exception: not null })
      {
        throw result.Exception;
      }

      return result!;
    }

    /// <summary>
    /// Parses the venv's dependency graph together with the requirements file's package names and
    /// the potential private packages. Then it records those private packages and sets PARTIAL when
    /// the install was partial, otherwise SUCCESS.
    /// </summary>
    private async Task ResolveGraphDependencies(IDependencyResolutionService dependencyResolutionService, InstallationResultDto installationResult, IPipCommandExecutor pipCommandExecutor, string requirementsFilePath, string baseDirectory, string venvPath)
    {
      var graphCommandResult = await pipCommandExecutor.GenerateDependencyGraph(venvPath, baseDirectory);
      var packageNames = (await GetPackageNames(requirementsFilePath)).ToHashSet();
      _outputGraphParser.Parse(dependencyResolutionService, packageNames, installationResult.PotentialPrivate, graphCommandResult.Output);

      var result = installationResult.IsPartialResult
        ? DependencyResolverStatus.PARTIAL
        : DependencyResolverStatus.SUCCESS;

      dependencyResolutionService.AddPotentialPrivatePackage(installationResult.PotentialPrivate);
      dependencyResolutionService.SetDependencyResolverStatus(result);
    }

    /// <summary>
    /// Reads every line under the scan token and lets the requirements parser pick out the package
    /// names.
    /// </summary>
    private async Task<IEnumerable<string>> GetPackageNames(string requirementsFilePath)
    {
      var requirementsContent = await _fileSystem.File.ReadAllLinesAsync(requirementsFilePath, _cancellationToken.ScanCombinedCancellationToken);
      return _requirementsParser.ParsePackagesNames(requirementsContent);
    }

    private DisposableFolder CreateEnvFolder(string venvPath) => new(venvPath, _logger, _operatingSystemProvider, _fileSystem);

    private static string GenerateVirtualEnvName => Guid.NewGuid().ToString();
  }
}
