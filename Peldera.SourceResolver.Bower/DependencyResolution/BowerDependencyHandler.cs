/*
 * Resolves a Bower project's dependency tree and reports it to an IDependencyResolutionService.
 * PopulateDependencies prepares the Bower config, reads bower.json, and walks the dependencies and
 * the devDependencies separately. The config is always restored at the end, even when a step
 * throws. Each walk starts from the direct entries on a concurrent stack and runs batches of up to
 * five workers. Each worker asks Bower for one package's info, records it, and pushes that
 * package's unseen dependencies back onto the stack. AddPackages then turns the collected infos
 * into resolved dependencies and links parents to children. The shared AsyncLock means only one
 * Bower command runs at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Bower.CommandExecution;
using Peldera.SourceResolver.Bower.Models;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Bower.DependencyResolution;

public sealed class BowerDependencyHandler : IBowerDependencyHandler
{
    private readonly IBowerCommandExecutor                          _bowerCommandExecutor;
    private readonly IBowerConfigHandler                            _bowerConfigHandler;
    private readonly CancellationTokenContext                       _cancellationToken;
    private readonly IJsonFileParser                                _jsonFileParser;
    private readonly IScanArguments                                 _scanArguments;
    private readonly IExtendedLogger                                _logger;
    private readonly IFileSystem                                    _fileSystem;
    private readonly IOperatingSystemProvider                       _operatingSystemProvider;
    /// <summary>
    /// Shared by all workers of this instance, so the Bower info commands run one at a time while
    /// parsing and bookkeeping overlap.
    /// </summary>
    private readonly AsyncLock _semaphoreObject = new();

    /// <summary>
    /// One pending Bower info query; Command is the quoted name/version argument built by
    /// BuildCommandString.
    /// </summary>
    private struct Dependency
    {
        public string Command { get; }
        public bool IsDirect { get; }
        public bool IsDevelopment { get; }

        public Dependency(string command, bool isDirect, bool isDevelopment)
        {
            Command = command;
            IsDirect = isDirect;
            IsDevelopment = isDevelopment;
        }
    }

    public BowerDependencyHandler(ICancellationTokenProvider cancellationTokenProvider,
        IScanArgumentsProvider                                scanArgumentsProvider,
        IBowerCommandExecutor                                 bowerCommandExecutor,
        IBowerConfigHandler                                   bowerConfigHandler,
        IJsonFileParser                                       jsonFileParser,
        IExtendedLogger                                       logger,
        IFileSystem                                           fileSystem,
        IOperatingSystemProvider                              operatingSystemProvider)
    {
        _cancellationToken       = cancellationTokenProvider.GetScanCancellationToken();
        _scanArguments           = scanArgumentsProvider.GetScanArguments();
        _bowerCommandExecutor    = bowerCommandExecutor;
        _bowerConfigHandler      = bowerConfigHandler;
        _jsonFileParser          = jsonFileParser;
        _fileSystem              = fileSystem;
        _operatingSystemProvider = operatingSystemProvider;
        _logger                  = logger;
    }

    public async Task PopulateDependencies(IDependencyResolutionService dependencyResolutionService,
        string                                                          workingDirectory,
        string                                                          configFilePath)
    {
        var manifestFile = _fileSystem.Path.Combine(workingDirectory, "bower.json");
        try
        {
            // additionalParameters stays null when the scan arguments have no Bower entry.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Bower, out var additionalParameters);
            // Preparation runs before any Bower command, so those commands see the rewritten
            // config. The finally block restores the config even after the exception is logged and
            // rethrown.
            await _bowerConfigHandler.PrepareDependencyResolution(workingDirectory, configFilePath);
            var jsonManifest = _jsonFileParser.Parse<PackageJsonDto>(manifestFile);
            
            // Each section is collected with its own dictionaries, so a package listed in both is
            // recorded twice, told apart by the !Dev key suffix.
            if (!jsonManifest.Dependencies.IsNullOrEmpty())
                await CollectPackagesInfo(dependencyResolutionService, jsonManifest.Dependencies, additionalParameters, workingDirectory, false);
            if (!jsonManifest.DevDependencies.IsNullOrEmpty())
                await CollectPackagesInfo(dependencyResolutionService, jsonManifest.DevDependencies, additionalParameters, workingDirectory, true);

        }
        catch (Exception exception)
        {
            _logger.PackageManagerFailed("Bower",
                nameof(BowerDependencyHandler), nameof(PopulateDependencies),
                $"Unexpected error while resolving {manifestFile}", exception);
            throw;
        }
        finally
        {
            _bowerConfigHandler.RestoreOriginalState(workingDirectory, configFilePath);
        }
    }

    private async Task CollectPackagesInfo(IDependencyResolutionService dependencyResolutionService,
        IReadOnlyDictionary<string, string>                             directDependencies,
        string                                                          additionalParameters,
        string                                                          workingDirectory,
        bool                                                            isDevelopment)
    {
        // packageInfos maps simple keys to parsed infos, and consultedKeys maps each queried
        // command key to the simple key it resolved to. AddPackages needs both maps to link
        // children.
        ConcurrentDictionary<string, PackageInfo> packageInfos = new();
        ConcurrentDictionary<string, string> consultedKeys = new();
        await CollectPackagesInfo(dependencyResolutionService, directDependencies, packageInfos, consultedKeys, additionalParameters, workingDirectory, isDevelopment);
        AddPackages(dependencyResolutionService, packageInfos, consultedKeys);
    }

    private async Task CollectPackagesInfo(IDependencyResolutionService dependencyResolutionService,
        IReadOnlyDictionary<string, string>                             directDependencies,
        ConcurrentDictionary<string, PackageInfo>                       packageInfos,
        ConcurrentDictionary<string, string>                            consultedKeys,
        string                                                          additionalParameters,
        string                                                          workingDirectory,
        bool                                                            isDevelopment)
    {
        // The stack is seeded with every direct entry flagged IsDirect; workers later push
        // transitive entries with IsDirect false.
        ConcurrentStack<Dependency> stack = new(directDependencies.Select(p => new Dependency(BuildCommandString(p.Key, p.Value), true, isDevelopment)));

        // Work runs in rounds: pop up to five entries, wait for all of them, then repeat while
        // entries remain and no cancellation has been requested. For example, seven direct entries
        // with no dependencies take two rounds: five entries, then two plus three completed
        // placeholders. Children pushed during a round are popped before the remaining direct
        // entries because the stack is LIFO.
        var workers = new Task[5];
        while (!stack.IsEmpty && !_cancellationToken.ScanCombinedCancellationToken.IsCancellationRequested)
        {
            for (var i = 0; i < 5; i++)
            {
                if (stack.TryPop(out var dependency))
                    workers[i] = CollectPackageInfoWorker(dependencyResolutionService, packageInfos, consultedKeys, stack, additionalParameters, workingDirectory, dependency);
                else
                    workers[i] = Task.CompletedTask;
            }

            await Task.WhenAll(workers);
        }
    }

    private async Task CollectPackageInfoWorker(IDependencyResolutionService dependencyResolutionService,
        ConcurrentDictionary<string, PackageInfo>                             packageInfos,
        ConcurrentDictionary<string, string>                                  consultedKeys,
        ConcurrentStack<Dependency>                                           stack,
        string                                                                additionalParameters,
        string                                                                workingDirectory,
        Dependency                                                            dependency)
    {
        Peldera.SourceResolver.CommandExecution.CommandResult result;
        // The lock covers only the Bower command; parsing and stack updates run outside it.
        using (var _ = await _semaphoreObject.LockAsync(_cancellationToken.ScanCombinedCancellationToken))
        {
            // Cancellation is checked again after waiting for the lock, so queued workers stop
            // without running a command.
            if (_cancellationToken.ScanCombinedCancellationToken.IsCancellationRequested)
                return;
            result = await _bowerCommandExecutor.GetPackageInfo(workingDirectory, dependency.Command, additionalParameters);
        }

        // A non-zero exit marks the whole resolution as Failed but only drops this package; its
        // dependencies are not explored.
        if (result.ExitCode != 0)
        {
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            return;
        }

        var packageInfo = _jsonFileParser.ParseString<PackageInfo>(result.Output);
        if (packageInfo == null)
        {
            _logger.Warning($"Could not get package information for bower {dependency.Command} package.");
            return;
        }

        packageInfo.IsDirect      = dependency.IsDirect;
        packageInfo.IsDevelopment = dependency.IsDevelopment;
        
        // For example, jquery 3.1.1 from devDependencies gets the key "jquery#3.1.1!Dev". TryAdd
        // keeps the first info stored under a key, including its IsDirect flag.
        var simpleKey   = BuildSimpleKey(packageInfo.GetName(), packageInfo.GetVersion(), packageInfo.IsDevelopment);
        var isNewPackage = packageInfos.TryAdd(simpleKey, packageInfo);

        // The command is recorded even when the package was already known, so every requested
        // range can later be mapped to the package it resolved to.
        var consultedKey = BuildConsultedKey(dependency.Command, packageInfo. IsDevelopment);
        consultedKeys.TryAdd(consultedKey, simpleKey);
            
        // Only the first sighting of a package pushes its dependencies, which stops repeated walks
        // and cycles.
        if (!isNewPackage)
            return;
       
        AddUnconsultedDependenciesToTheStack(packageInfo.GetDependencies().EmptyIfNull(), packageInfo.IsDevelopment);
        return;

        void AddUnconsultedDependenciesToTheStack(IEnumerable<KeyValuePair<string, string>> keyValuePairs, bool isDevelopment)
        {
            foreach (var (name, version) in keyValuePairs)
            {
                var resolvedCommand = BuildCommandString(name, version);
                //since bower uses Unique names for each version of a dependency,
                //if the key is already present it should be the same package
                var key = BuildConsultedKey(resolvedCommand, isDevelopment);
                // This check only skips commands that have finished. A command still in flight can
                // be pushed again, and the duplicate ends at the TryAdd above.
                if (!consultedKeys.ContainsKey(key))
                    stack.Push(new Dependency(resolvedCommand, false, isDevelopment));
            }
        }
    }


    private void AddPackages(IDependencyResolutionService dependencyResolutionService, IReadOnlyDictionary<string, PackageInfo> packageInfos, IReadOnlyDictionary<string, string> consultedKeys)
    {
        // After cancellation nothing is reported, and the partially collected infos are dropped.
        var cancellationToken = _cancellationToken.ScanCombinedCancellationToken;
        if (cancellationToken.IsCancellationRequested)
            return;

        // Two passes: first every package is converted and added to the service, and then the
        // parent-child links are added once all nodes exist.
        var resolvedDependencies = new Dictionary<string, ResolvedDependencyV2>();
        var childrenByKey        = new Dictionary<string, List<string>>();

        foreach (var (key, package) in packageInfos)
        {
            ResolvedDependencyV2 resolvedDependency = package.ToResolvedDependencyV2();
            List<string>         children   = new();
            AddChildren(package.GetDependencies().EmptyIfNull(), package.IsDevelopment);
            dependencyResolutionService.AddDependency(resolvedDependency);
            resolvedDependencies.Add(key, resolvedDependency);
            childrenByKey.Add(key, children);
            
            void AddChildren(IEnumerable<KeyValuePair<string, string>> keyValuePairs, bool isDevelopment)
            {
                foreach (var (name, version) in keyValuePairs)
                {
                    // A child is found by rebuilding the same consulted key its parent's worker
                    // used, then following it to the simple key and the info. Children that failed
                    // or were never queried are logged and skipped.
                    var consultedKey = BuildConsultedKey(BuildCommandString(name, version), isDevelopment);
                    if (!consultedKeys.TryGetValue(consultedKey, out var simpleKey))
                    {
                        _logger.Warning($"The information of the package {consultedKey} was not found.");
                        continue;
                    }

                    if (!packageInfos.TryGetValue(simpleKey, out var dependencyInfo))
                    {
                        _logger.Warning($"The information of the package {simpleKey} was not found.");
                        continue;
                    }

                    resolvedDependency.Children.Add(new ChildDependencyId(dependencyInfo.GetName(), dependencyInfo.GetVersion()));
                    children.Add(simpleKey);
                }
            }
        }

        // resolvedDependencies[child] always succeeds because child keys were only collected after
        // a successful lookup in packageInfos, which holds the same keys.
        foreach (var (key, children) in childrenByKey)
        {
            foreach (var child in children)
                dependencyResolutionService.AddChildDependency(resolvedDependencies[key], resolvedDependencies[child]);
        }
    }

    private string BuildCommandString(string name, string version)
    {
        // Quoting follows the shell: double quotes on Windows, single quotes elsewhere.
        var osUsesDoubleQuotes   = _operatingSystemProvider.IsWindows();
        // Versions containing '/' or '#' are joined with "=", and plain ranges with "#". For
        // example, on Linux ("jquery", "~3.1.0") gives 'jquery'#'~3.1.0', while ("lib",
        // "user/repo#v1") gives 'lib'='user/repo#v1'.
        var hasGitLikeStructure  = version.Contains('/') || version.Contains('#');
        var separator            = hasGitLikeStructure ? "=" : "#";
        return $"{QuoteArgument(name.Trim(), osUsesDoubleQuotes)}{separator}{QuoteArgument(version.Trim(), osUsesDoubleQuotes)}";
    }

    private static string QuoteArgument(string value, bool osUsesDoubleQuotes)
    {
        // Embedded quotes are escaped for each shell: on Windows a " is doubled, and elsewhere
        // it's becomes 'it'\''s'.
        return osUsesDoubleQuotes
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : "'" + value.Replace("'", "'\\''") + "'";
    }
    
    /// <summary>
    /// For example, ("jquery", "3.1.1", false) gives "jquery#3.1.1".
    /// </summary>
    private static string BuildSimpleKey(string name, string version, bool isDev) => $"{name}#{version}{GetDevSuffix(isDev)}";

    private static string GetDevSuffix(bool isDev) => isDev ? "!Dev" : string.Empty;

    /// <summary>
    /// The key is the quoted command plus the dev suffix, such as 'jquery'#'~3.1.0'!Dev, so the
    /// same range requested from both sections stays separate.
    /// </summary>
    private static string BuildConsultedKey(string command, bool isDev) => $"{command}{GetDevSuffix(isDev)}";
}
