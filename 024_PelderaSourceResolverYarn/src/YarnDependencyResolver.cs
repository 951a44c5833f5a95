/*
 * Resolves a Yarn project's dependencies into one result for the root manifest plus one result per
 * workspace. When a yarn.lock exists and partial results are not requested, the lock file is
 * parsed directly. Otherwise packages are first installed through the fallback service, and
 * install failures are reported as potential private packages. When proxies are configured, a
 * .yarnrc file is rewritten with proxy lines for the duration of the run and restored afterwards.
 * The shared dependency resolution service carries all state between steps, so it is reset at the
 * start of each run and ended exactly once to produce results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.DependencyProvider;
using Peldera.SourceResolver.Yarn.Proxy;
using Peldera.SourceResolver.Yarn.Services;
using Package = Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.Package;

namespace Peldera.SourceResolver.Yarn;

public sealed class YarnDependencyResolver : IDependencyResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly IYarnFallbackService _yarnFallbackService;
    private readonly IYarnDependenciesProvider _yarnDependenciesProvider;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IYarnProxyBuilder _proxyBuilder;
    private readonly IWorkspaceManager _workspaceManager;
    private readonly IYarnLockStrategy _yarnLockStrategy;
    private readonly IExtendedLogger _logger;
    private readonly IYarnCommandExecutor _yarnCommandExecutor;
    public YarnDependencyResolver(
        IYarnDependenciesProvider yarnDependenciesProvider,
        IYarnCommandExecutor yarnCommandExecutor,
        IYarnFallbackService yarnFallbackService,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IDependencyResolutionService dependencyResolutionService,
        IYarnProxyBuilder proxyBuilder,
        IWorkspaceManager workspaceManager,
        IYarnLockStrategy yarnLockStrategy,
        IExtendedLogger logger)
    {
        // Scan arguments are read once here, so the proxy list and the tree-style and
        // partial-results flags stay fixed for this instance.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _yarnFallbackService = yarnFallbackService;
        _yarnCommandExecutor = yarnCommandExecutor;
        _yarnDependenciesProvider = yarnDependenciesProvider;
        _fileSystem = fileSystem;
        _dependencyResolutionService = dependencyResolutionService;
        _proxyBuilder = proxyBuilder;
        _workspaceManager = workspaceManager;
        _yarnLockStrategy = yarnLockStrategy;
        _logger = logger;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
    {
        // Other option types fail here, before the `as` cast, so the options passed on are never
        // null because of a wrong type.
        Ensure.That(nameof(resolveOptions) + " is not YarnResolveOptions", resolveOptions is YarnResolveOptions);
        var yarnResolveOptions = resolveOptions as YarnResolveOptions;
        return await Resolve(scope, yarnResolveOptions, baseDirectory, relativeFilePath);
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        // Same contract as the older entry point; both end in the shared Resolve method.
        Ensure.That(nameof(resolveOptions) + " is not YarnResolveOptions", resolveOptions is YarnResolveOptions);
        var yarnResolveOptions = resolveOptions as YarnResolveOptions;
        return await Resolve(scope, yarnResolveOptions, baseDirectory, relativeFilePath);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope, YarnResolveOptions yarnResolveOptions, string baseDirectory, string relativeFilePath)
    {
        // Both paths must be non-blank before they are combined into the manifest path.
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        using var internalScope = scope.StartNewScope(nameof(YarnDependencyResolver));
        // The resolution service is shared state, so the reset must come before any of the setters
        // below; otherwise values from a previous file would leak into this result.
        _dependencyResolutionService.ResetDependencyResolution();
        var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Yarn);
        // Starts from a placeholder status that the success path or the catch blocks later
        // overwrite.
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnsetPackageManager);
        var manifestFileLocation = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
        var configFileOriginalContent = string.Empty;
        // Looked up before the install check, so the proxy branch knows whether an existing file
        // must be saved and restored.
        var yarnrcFile = GetYarnrcFile(baseDirectory, manifestFileLocation);
        var isInstalled =  await _yarnCommandExecutor.IsInstalled();
        // Without Yarn the run ends at once, .yarnrc is never touched, and the ended result
        // carries only the placeholder status.
        if (!isInstalled)
        {
            _logger.Error("Yarn package manager is not installed", null);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution(null, null).ToArray()
                : _dependencyResolutionService.EndDependencyResolutionOldTree(null, null).ToArray();
        }
        // With no existing .yarnrc the target becomes the manifest directory and the saved content
        // stays empty; otherwise the current content is saved first so the finally block can put
        // it back.
        if (!_scanArguments.Proxies.IsNullOrEmpty())
        {
            if (yarnrcFile.IsNullOrEmpty())
            {
                yarnrcFile = Path.Combine(manifestFileLocation, ".yarnrc");
            }
            else
            {
                configFileOriginalContent = await _fileSystem.ReadFileAsync(yarnrcFile);
            }
            BuildProxies(yarnrcFile);
        }
        
        // Begin dependency resolution for yarn project.
        IEnumerable<DependencyResolutionResult> results = null;
        try
        {
            // The manifest's directory is the working directory, where yarn.lock and package.json
            // are looked for.
            results = await ResolveDependencies(_dependencyResolutionService,
                Path.GetDirectoryName(fullFilePath), fullFilePath, yarnResolveOptions.Workspaces);
        }
        catch (PackageManagerException e)
        {
            // Package manager failures carry their own status, which replaces the placeholder so
            // the result shows why Yarn failed.
            e.Log(_logger);
            _dependencyResolutionService.SetDependencyResolverStatus(e.Status);
            _dependencyResolutionService.SetMessage("Yarn package manager failed - " + e.Message);
        }
        catch (Exception e)
        {
            // Any other failure is recorded as a general error with the exception message.
            _logger.Error(
                $"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(YarnDependencyResolver)}",
                e);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.GeneralError);
            _dependencyResolutionService.SetMessage("YarnDependencyResolver failed - " + e.Message);
        }
        finally
        {
            // Runs on success and on failure, under the same condition that allowed BuildProxies
            // to write the file, so .yarnrc is rewritten with the content saved before the run.
            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                _fileSystem.RestoreContent(yarnrcFile, configFileOriginalContent);
            }
        }


        // Results are null only when an exception was caught; ending resolution then yields a
        // result carrying the status and message set in the catch block.
        return results ?? (_scanArguments.ShouldUseNewTreeStructure
            ? _dependencyResolutionService.EndDependencyResolution(null, null).ToArray()
            : _dependencyResolutionService.EndDependencyResolutionOldTree(null, null).ToArray());
    }

    /// <summary>
    /// Chooses between reading the existing lock file and installing first; installation is also
    /// forced when partial results are requested, even if yarn.lock exists.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        IDependencyResolutionService dependencyResolutionService, string workingDirectory, string yarnFilePath, IDictionary<string, string> workspaces)
    {
        var lockFilePath = Path.Combine(workingDirectory, "yarn.lock");
        // Check if lock file exists
        if (_fileSystem.FileExists(lockFilePath) && !_scanArguments.ShouldResolvePartialResults)
        {
            // An existing lock file is taken as a correct resolution before it is parsed.
            dependencyResolutionService.SetDependencyResolverStatus(
                DependencyResolverStatus.DependencyResolutionResolutionIsCorrect);
            // Read file 
            return ManageDependencies(dependencyResolutionService, workingDirectory, yarnFilePath,
                workspaces);
        }

        // The lock file does not exist or should use partial results
        return await ResolveDependenciesWithInstallation(dependencyResolutionService, workspaces, workingDirectory, yarnFilePath,
            lockFilePath);
    }

    /// <summary>
    /// Parses the lock data into the shared service, ends the root resolution, then asks the
    /// workspace manager for each workspace result. The returned list always holds the root result
    /// first, followed by one entry per workspace in dictionary order.
    /// </summary>
    private IEnumerable<DependencyResolutionResult> ManageDependencies(
        IDependencyResolutionService dependencyResolutionService, string workingDirectory, string yarnFilePath,
        IDictionary<string, string> workspaces, IDictionary<string, IEnumerable<MissingPackage>> failedToInstall = null)
    {
        var parsedYarnLockFile = _yarnLockStrategy.ParseFile(yarnFilePath);
        _yarnDependenciesProvider.ParseYarnLockFile(dependencyResolutionService, workingDirectory, workspaces);
        // Only the installation path passes failures; the root's failures are keyed by its
        // package.json path.
        if (failedToInstall != null)
        {
            var packageJsonPath = Path.Combine(workingDirectory, "package.json");
            AddPotentialPrivatePackage(dependencyResolutionService, failedToInstall, packageJsonPath);
        }
        
        // The root is ended before the workspace loop, so root data is finalized before any
        // workspace entries are built.
        var rootResults =  _scanArguments.ShouldUseNewTreeStructure
            ? dependencyResolutionService.EndDependencyResolution(null, null)
            : dependencyResolutionService.EndDependencyResolutionOldTree(null, null);
        var results = new List<DependencyResolutionResult>
        {
            rootResults
        };
        
        // Handle workspace dependencies
        foreach (var (workspacePath, workspaceName) in workspaces)
        {
            IEnumerable<MissingPackage> toOverwrite = null;
            if (failedToInstall != null)
            {
                // Workspace failures are keyed by the workspace path; they are also handed to the
                // workspace manager to overwrite its data.
                toOverwrite =AddPotentialPrivatePackage(dependencyResolutionService, failedToInstall, workspacePath); 
            }
            
            results.Add(_workspaceManager.GetWorkspaceDependencies(dependencyResolutionService, 
                parsedYarnLockFile, workspacePath, workspaceName, toOverwrite));
        }
        return results;
    }

    /// <summary>
    /// Looks up failures for one key and records them as potential private packages. It returns
    /// null when the key has none, which the workspace manager receives as nothing to overwrite.
    /// </summary>
    private static IEnumerable<MissingPackage> AddPotentialPrivatePackage(
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<string, IEnumerable<MissingPackage>> failedToInstall, string key)
    {
        IEnumerable<MissingPackage> workspaceFailedPackages = null;
        if (failedToInstall.TryGetValue(key, out var failed))
        {
            // Failures are split by the IsDev flag: production packages go first and development
            // packages second.
            dependencyResolutionService.AddPotentialPrivatePackage(failed.Where(d => d.IsDev == false),
                failed.Where(d => d.IsDev));
            
            workspaceFailedPackages = failed;
        }

        return workspaceFailedPackages;
    }

    /// <summary>
    /// Installs packages in the manifest directory and collects failures keyed by path, then parses
    /// the resulting lock data exactly as the lock-file path does, but with the failures attached.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesWithInstallation(
        IDependencyResolutionService dependencyResolutionService, 
        IDictionary<string, string> workspaces,
        string workingDirectory,
        string yarnFilePath, 
        string lockFilePath)
    {
        //Install dependency tree
        var failedToInstall = await _yarnFallbackService.FallbackInstallPackages(Path.GetDirectoryName(yarnFilePath), workspaces);

        // Read lockfile
        var content = await _fileSystem.ReadFileAsync(lockFilePath);
        // Parse file
        return ManageDependencies(dependencyResolutionService, workingDirectory, yarnFilePath, workspaces, failedToInstall);
    }

    /// <summary>
    /// Writes proxy and https-proxy lines into .yarnrc, keeping the file's other lines and
    /// replacing any earlier proxy lines.
    /// </summary>
    private void BuildProxies(string yarnrcFile)
    {
        var (httpProxy, httpsProxy) = _proxyBuilder.GetProxy(_scanArguments.Proxies);
        // When the builder yields neither proxy, the file is left as it is.
        if (string.IsNullOrEmpty(httpProxy) && string.IsNullOrEmpty(httpsProxy))
        {
            return;
        }

        var proxyContent = new List<string>();
        if (!string.IsNullOrEmpty(httpProxy))
        {
            proxyContent.Add($"proxy \"{httpProxy}\"");
        }
        
        if (!string.IsNullOrEmpty(httpsProxy))
        {
            proxyContent.Add($"https-proxy \"{httpsProxy}\"");
        }
        
        // A missing file is created holding only the proxy lines.
        if (!_fileSystem.FileExists(yarnrcFile))
        {
            _fileSystem.WriteFile(yarnrcFile, string.Join(Environment.NewLine, proxyContent.ToArray()));
            return;
        }


        var actualContent = _fileSystem.ReadFile(yarnrcFile);
        // Blank lines are dropped, and every line containing "proxy " is removed, which also
        // removes https-proxy lines. For example, `registry "r"` and `proxy "old"` become
        // `registry "r"` followed by the new proxy lines.
        var actualLines = actualContent.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !line.Contains("proxy "));
        var contentToWrite = actualLines.Concat(proxyContent);
        _fileSystem.WriteFile(yarnrcFile, string.Join(Environment.NewLine, contentToWrite.ToArray()));
    }

    /// <summary>
    /// Prefers .yarnrc in the scan's base directory, then the one next to the manifest, and returns
    /// an empty string when neither exists.
    /// </summary>
    private string GetYarnrcFile(string baseDirectory, string manifestFileLocation)
    {
        var yarnrcFile = Path.Combine(baseDirectory, ".yarnrc");
        if (_fileSystem.FileExists(yarnrcFile))
        {
            return yarnrcFile;
        }
             
        yarnrcFile = Path.Combine(manifestFileLocation, ".yarnrc");
        if (!_fileSystem.FileExists(yarnrcFile))
        {
            return string.Empty;
        }

        return yarnrcFile;
    }
}
