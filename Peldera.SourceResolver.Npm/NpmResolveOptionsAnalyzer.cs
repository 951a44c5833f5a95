/*
 * Builds the npm resolution configuration for a scan. GenerateResolveOptions times the work under
 * a PackageManager=Npm tag and delegates to the worker. The worker walks the package.json files
 * shortest first and skips those in Unity package folders. For each remaining file it queries npm
 * and reads the file for workspaces, then records an NpmResolveOptions entry. Lerna hoisting, or
 * workspaces with a yarn.lock, cause nested package.json files to be ignored. Lock and shrinkwrap
 * files get plain options, and all manifests are stored. A failing package.json is logged and
 * dropped without stopping the rest.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager.Legacy;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.ManifestFileConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmResolveOptionsAnalyzer(INpmCommandExecutor npmCommandExecutor,
    IConfigurationFileProvider configurationFileProvider,
    IJsonFileParser jsonFileParser,
    IFileSystem fileSystem,
    IExtendedLogger logger,
    IExecutionTimeCollector executionTimeCollector,
    IScanArgumentsProvider scanArgumentsProvider,
    IStoreManifestFiles storeManifestFiles
        ) : IResolveOptionsAnalyzer
{
    private readonly INpmCommandExecutor _npmCommandExecutor = npmCommandExecutor;
    /// <summary>
    /// Scan arguments are read once, at construction, and reused for every call.
    /// </summary>
    private readonly IScanArguments _scanArguments = scanArgumentsProvider.GetScanArguments();
    private readonly IConfigurationFileProvider _configurationFileProvider = configurationFileProvider;
    private readonly IJsonFileParser _jsonFileParser = jsonFileParser;
    private readonly IFileSystem _fileSystem = fileSystem;
    private readonly IExtendedLogger _logger = logger;
    private readonly IExecutionTimeCollector _executionTimeCollector = executionTimeCollector;
    private readonly IStoreManifestFiles _storeManifestFiles = storeManifestFiles;

    /// <summary>
    /// Checked against the error text of a PrerequisiteException raised by the package-lock config
    /// query.
    /// </summary>
    private const string WorkspacesNotSupportedError = "This command does not support workspaces";

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var tags = new Dictionary<string, string> { ["PackageManager"] = "Npm" };
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM",
            tags);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        // The .npmrc path is looked up once and shared by every NpmResolveOptions created below.
        var npmConfigurationFilePath =
            _configurationFileProvider.GetConfigurationFilePath(baseDirectory, ".npmrc",
                ResolvingModuleType.Npm);

        // Declared outside the loop so both catch blocks can remove and report the file that
        // failed.
        var currentPackageJson = string.Empty;
        var manifestFiles = relativeFilePaths.Where(path =>
            _fileSystem.Path.GetFileName(path).ToLower().EqualsIgnoreCase(PackagesConstants.PackageJson))
            .OrderBy(s => s.Length).ToList();

        // A separate copy is consumed by the loop, so manifestFiles stays whole for the Store call
        // at the end.
        var packageJsons = manifestFiles.ToList();

        // With no package.json, the method returns at once. npm is never queried, and lock files
        // are neither added nor stored.
        if (packageJsons.Count == 0)
            return dependencyResolutionConfiguration;
        
        // The npm version is queried once and used only to decide on lerna.
        var npmVersion = await this._npmCommandExecutor.NpmVersion("npm");
        // Every path through the body removes at least the current file from packageJsons, which
        // keeps the loop finite.
        while (packageJsons.Count != 0)
            try
            {
                currentPackageJson = packageJsons.First();

                var workingDirectory = _fileSystem.Path.Combine(baseDirectory,
                    _fileSystem.Path.GetDirectoryName(currentPackageJson) ?? string.Empty);
                if (ExistsUnityManifestOnParentFolder(workingDirectory))
                {
                    var json = currentPackageJson;
                    var filesToIgnore = packageJsons.Where(s => GetGrandParent(s).StartsWith(GetGrandParent(json)))
                        .ToList();

                    // The ignored files, including the current one, are reported through
                    // IgnoreFiles and get no options entry.
                    dependencyResolutionConfiguration.IgnoreFiles.AddRange(filesToIgnore);
                    foreach (var fileToIgnore in filesToIgnore) packageJsons.Remove(fileToIgnore);

                    continue;
                }

                // This path is relative, like the scanned paths it is compared with below.
                var potentialLernaConfigPath = _fileSystem.Path.Combine(
                    _fileSystem.Path.GetDirectoryName(currentPackageJson) ?? string.Empty,
                    PackagesConstants.LernaConfigFileName);
                // These defaults are kept when the file is not resolved: package-lock-only is
                // allowed, no lock folder is set, and install is disallowed.
                var packageLockOnlyNotAllowed = false;
                var packageLockDirectory = string.Empty;
                var installDependenciesAllowed = false;
                if (ShouldResolveFile(baseDirectory, currentPackageJson))
                {
                    packageLockOnlyNotAllowed = await IsPackageLockOnlyNotAllowed(workingDirectory);
                    packageLockDirectory = await _npmCommandExecutor.GetPackageLockFolder("npm", workingDirectory);
                    // This is an exact string comparison. If npm reports a lock folder other than
                    // this package.json's own folder, installing is not allowed.
                    installDependenciesAllowed = packageLockDirectory == workingDirectory;
                }

                // Lerna applies only when a lerna config is listed in the same folder and npm's
                // major version is not above 6. A null version also passes, because the lifted
                // comparison yields false. For example, npm 6.14 allows lerna and npm 7 does not.
                var useLerna = relativeFilePaths.Any(s => potentialLernaConfigPath.EqualsIgnoreCase(s)) &&
                               !(npmVersion?.Major > 6);
                var lernaHoist = useLerna && _scanArguments.ShouldUseHoistFlagWhenUseLerna;
                // This may throw InvalidFileException for malformed JSON. It runs before the Add,
                // so a bad file never gets an entry.
                var hasWorkspaces = ExistsWorkspaces(_fileSystem.Path.Combine(baseDirectory, currentPackageJson));
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(currentPackageJson,
                    new NpmResolveOptions(useLerna, lernaHoist, hasWorkspaces, packageLockDirectory,
                        packageLockOnlyNotAllowed, installDependenciesAllowed, npmConfigurationFilePath));
                packageJsons.Remove(currentPackageJson);

                // Because && binds tighter than ||, this reads as (lerna with hoisting) or
                // (workspaces with a yarn.lock in this folder). In either case, the remaining
                // package.json files in this folder or below are ignored.
                if (useLerna && _scanArguments.ShouldUseHoistFlagWhenUseLerna
                    || hasWorkspaces && ExistsYarnLockInDirectory(workingDirectory))
                {
                    var filesToIgnore = packageJsons
                        .Where(s => !s.EqualsIgnoreCase(currentPackageJson))
                        .Where(s => IsSameOrSubdirectory(_fileSystem.Path.GetDirectoryName(s) ?? string.Empty,
                            _fileSystem.Path.GetDirectoryName(currentPackageJson) ?? string.Empty)).ToList();

                    dependencyResolutionConfiguration.IgnoreFiles.AddRange(filesToIgnore);
                    foreach (var fileToIgnore in filesToIgnore) packageJsons.Remove(fileToIgnore);
                }
            }
            catch (InvalidFileException e)
            {
                // Removing the file here is what moves the loop past a failure. Invalid JSON and
                // other errors are logged with different messages.
                packageJsons.Remove(currentPackageJson);
                _logger.PackageManagerFailed("Npm", nameof(NpmResolveOptionsAnalyzer),
                    nameof(GenerateResolveOptionsAnalyzer),
                    "Invalid file " + currentPackageJson, e);
            }
            catch (Exception e)
            {
                packageJsons.Remove(currentPackageJson);
                _logger.PackageManagerFailed("Npm", nameof(NpmResolveOptionsAnalyzer),
                    nameof(GenerateResolveOptionsAnalyzer),
                    "Fail to add " + currentPackageJson + " to resolution", e);
            }

        // Lock and shrinkwrap files always get plain options, whatever happened to the
        // package.json beside them.
        var manifests = relativeFilePaths.Where(path =>
            _fileSystem.Path.GetFileName(path).ToLower().EqualsIgnoreCase(PackagesConstants.PackageLockJson) ||
            _fileSystem.Path.GetFileName(path).ToLower().EqualsIgnoreCase(PackagesConstants.NpmShrinkwrapJson)).ToList();
        foreach (var manifest in manifests)
        {
            dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifest,
                new ResolveOptions(DependencyType.Npm, "NpmDependencyResolver"));
        }

        // The stored set uses the original package.json list, so ignored and failed files are
        // stored too.
        var allFiles = manifestFiles.Concat(manifests);
        var supportedFilePatterns = new ScanFilePattern(".npmrc");
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, allFiles, supportedFilePatterns);
            
        return dependencyResolutionConfiguration;
    }

    private string GetGrandParent(string path)
    {
        return _fileSystem.Path.GetDirectoryName(_fileSystem.Path.GetDirectoryName(path) ?? string.Empty) ??
               string.Empty;
    }

    private async Task<bool> IsPackageLockOnlyNotAllowed(string workingDirectory)
    {
        // The result can only be true when partial results are not requested.
        var isScaResolver = !_scanArguments.ShouldResolvePartialResults;
        var isPackageLockDisabled = false;

        try
        {
            var packageLockOnly = await this._npmCommandExecutor.GetPackageLockConfigValue("npm", workingDirectory);
            isPackageLockDisabled = !packageLockOnly;
        }
        catch (PrerequisiteException e)
        {
            this._logger.Warning(e.Message, null);
            if (e.Error.Contains(WorkspacesNotSupportedError))
            {
                this._logger.Debug(e.Message + " - This command does not support workspaces");
            }
        }

        return isScaResolver && isPackageLockDisabled;
    }

    private bool ExistsWorkspaces(string packageJsonPath)
    {
        try
        {
            var json = _jsonFileParser.Parse<PackageJsonDto>(packageJsonPath);
            // A null parse result, or a missing workspaces field, counts as no workspaces.
            return json?.Workspaces != null;
        }
        catch (Newtonsoft.Json.JsonException e)
        {
            // JSON errors are rethrown as InvalidFileException so the caller logs them as an
            // invalid file.
            throw new InvalidFileException($"File {packageJsonPath} is not a valid Json",
                ResolvingModuleType.Npm,
                string.Empty, $"File {packageJsonPath} could not be deserialized as a dynamic json", e.ToString());
        }
    }

    private bool ExistsUnityManifestOnParentFolder(string pathDirectory)
    {
        var parent = _fileSystem.Path.GetDirectoryName(pathDirectory) ?? string.Empty;
        return _fileSystem.Path.GetFileName(parent).EqualsIgnoreCase("packages") &&
               _fileSystem.File.Exists(_fileSystem.Path.Combine(parent, "manifest.json"));
    }

    /// <summary>
    /// This uses the same rule as the environment analyzer: resolve when a package-lock.json or
    /// npm-shrinkwrap.json is beside the file, or no yarn.lock is.
    /// </summary>
    private bool ShouldResolveFile(string baseDirectory, string relativeFilePath)
    {
        var fullFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

        return _fileSystem.DoesFileExistInSameFolder(fullFilePath, PackagesConstants.PackageLockJson) ||
               _fileSystem.DoesFileExistInSameFolder(fullFilePath, PackagesConstants.NpmShrinkwrapJson) ||
               !_fileSystem.DoesFileExistInSameFolder(fullFilePath, PackagesConstants.YarnLock);
    }

    private bool IsSameOrSubdirectory(string directory, string parentDirectory)
    {
        // An empty parent means the scan root and matches everything. Appending the separator
        // keeps "app" from matching "app2/x" while still matching "app/x".
        return parentDirectory.Length == 0 || directory == parentDirectory ||
               directory.StartsWith(parentDirectory + _fileSystem.Path.DirectorySeparatorChar);
    }

    private bool ExistsYarnLockInDirectory(string pathDirectory)
    {
        // Only a yarn.lock directly in this directory counts, not one in a parent directory.
        return _fileSystem.File.Exists(_fileSystem.Path.Combine(pathDirectory, PackagesConstants.YarnLock));
    }
}
