/*
 * Runs the Bower dependency tree command for a project and parses its output into BowerTextTreeRow
 * objects. ResolveDependencyTree reads bower.json, builds proxy URLs and picks one of two paths.
 * The full path runs one tree command for the whole project. The partial path runs one command per
 * declared dependency and first repairs .bowerrc when its registry or resolvers fail. Both paths
 * may rewrite .bowerrc temporarily and restore the saved content in a finally block. The
 * _isPartialResults flag records skipped or failed dependencies, and IsPartialResults reports it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver.Bower.Models;
using Peldera.SourceResolver.Bower.Proxy;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Newtonsoft.Json;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using static Peldera.SourceResolver.PackageManagersDomain.Extensions.LoggerExtensions;

namespace Peldera.SourceResolver.Bower.Services;

public sealed class BowerService : IBowerService
{
    private readonly IJsonFileParser _jsonFileParser;
    private readonly IBowerCommandExecutor _bowerCommandExecutor;
    private readonly IScanArguments _scanArguments;
    private readonly IFileSystem _fileSystem;
    private readonly IBowerProxyBuilder _proxyBuilder;
    /// <summary>
    /// Set to true by the partial path whenever a dependency is skipped, its command exits
    /// non-zero, or an exception is caught. Nothing here resets it after construction, so it
    /// carries over between calls on one instance.
    /// </summary>
    private bool _isPartialResults;
    
    private const string RegistryUrl = "http://registry.bower.io";
    /// <summary>
    /// Dependency names, versions and resolver names containing any of these characters are never
    /// passed to the command executor; e.g. "jquery;x" is rejected.
    /// </summary>
    private static readonly char[] UnsafeCommandCharacters = { '&', '|', ';', '$', '`', '<', '>', '(', ')', '"', '\'', '\\', '\n', '\r' };
    private readonly IRestClient _restClient;
    private readonly IExtendedLogger _logger;

    public BowerService(IJsonFileParser jsonFileParser, IBowerCommandExecutor bowerCommandExecutor,
        IScanArgumentsProvider scanArgumentsProvider, IFileSystem fileSystem, IBowerProxyBuilder proxyBuilder,
        IRestClient restClient, IExtendedLogger logger)
    {
        _jsonFileParser = jsonFileParser;
        _bowerCommandExecutor = bowerCommandExecutor;
        // Scan arguments are read once here, so every later call uses this snapshot.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
        _proxyBuilder = proxyBuilder;
        _isPartialResults = false;
        _restClient = restClient;
        _logger = logger;
    }

    public bool IsPartialResults() =>
        _isPartialResults;

    public Task<bool> IsInstalled() =>
        _bowerCommandExecutor.IsInstalled();

    public async Task<IReadOnlyCollection<BowerTextTreeRow>> ResolveDependencyTree(string workingDirectory, string bowerRcFilePath)
    {
        // Runs before the try, so a failure here is not logged by the catch below.
        await _bowerCommandExecutor.CheckBowerDependencyTreeIsInstalled(workingDirectory);
        var manifestFile = Path.Combine(workingDirectory, "bower.json");
        try
        {
            string rawDependenciesTableOutput;
            // When no additional parameters are configured, the value stays null and is passed on
            // as such.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.BowerTreeListText, out var bowerAdditionalParameters);
            var (httpProxy, httpsProxy) = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            var hasProxies = !string.IsNullOrEmpty(httpProxy) || !string.IsNullOrEmpty(httpsProxy);
            // Passed by value, so each path works on its own copy. When no .bowerrc existed, the
            // empty string is what gets restored.
            var originalBowerRcContent = string.Empty;
            
            // A supplied path that does not exist falls back to .bowerrc in the working directory,
            // which may not exist either.
            if (!_fileSystem.FileExists(bowerRcFilePath))
            {
                bowerRcFilePath = Path.Combine(workingDirectory, ".bowerrc");
            }
            
            var jsonManifest = _jsonFileParser.Parse<PackageJsonDto>(manifestFile);
            if (_scanArguments.ShouldResolvePartialResults)
            {
                rawDependenciesTableOutput = await ResolvePartialResults(workingDirectory, bowerRcFilePath, originalBowerRcContent,
                    false, (httpProxy, httpsProxy), hasProxies, manifestFile, bowerAdditionalParameters!, jsonManifest);
            }
            else
            {
                rawDependenciesTableOutput = await ResolveFullResults(workingDirectory, bowerRcFilePath, hasProxies,
                    originalBowerRcContent, (httpProxy, httpsProxy), bowerAdditionalParameters!);
            }
            // The manifest name lets the parser drop the project's own root row.
            return BowerTextTreeRow.ParseBowerDependencyTreeOutput(jsonManifest.Name!, rawDependenciesTableOutput);
        }
        catch (Exception e)
        {
            // Logs and rethrows, so callers still see the error. Errors caught inside the partial
            // path never reach this.
            _logger.PackageManagerFailed(ResolvingModuleType.Bower.ToString(), nameof(BowerService), nameof(ResolveDependencyTree),
                $"Unexpected error while resolving {manifestFile}", e);
            throw;
        }
    }

    /// <summary>
    /// Adds proxies to an existing .bowerrc after saving its content, or creates a file holding
    /// only the proxies. It then runs a single tree command over the whole project and restores
    /// .bowerrc afterwards, even when the command throws. Without proxies the file is left
    /// untouched.
    /// </summary>
    private async Task<string> ResolveFullResults(string workingDirectory, string bowerRcFilePath, bool hasProxies, string originalBowerRcContent,
        (string httpProxy, string httpsProxy) proxies, string bowerAdditionalParameters)
    {
        if (hasProxies)
        {
            if (_fileSystem.FileExists(bowerRcFilePath))
            {
                originalBowerRcContent = await _fileSystem.ReadFileAsync(bowerRcFilePath);
                await AppendProxyToBowerRc(bowerRcFilePath, proxies);
            }
            else
            {
                CreateBowerRcFile(bowerRcFilePath, proxies);
            }
        }

        try
        {
            var result = await _bowerCommandExecutor.GetDependencyTree(workingDirectory, bowerAdditionalParameters);
            // Only the output is used; the exit code is not checked here.
            return result.Output;
        }
        finally
        {
            if (hasProxies)
                _fileSystem.RestoreContent(bowerRcFilePath, originalBowerRcContent);
        }
    }

    /// <summary>
    /// Runs the tree command once per declared dependency and concatenates the outputs, so one
    /// failing dependency does not lose the others. The bowerRcHasUserEnvVariables and
    /// originalBowerRcContent arguments are overwritten when .bowerrc exists. Errors are logged and
    /// mark the result partial instead of propagating, and the output gathered before the failure
    /// is returned.
    /// </summary>
    private async Task<string> ResolvePartialResults(string workingDirectory, string bowerRcFilePath, string originalBowerRcContent,
        bool bowerRcHasUserEnvVariables, (string httpProxy, string httpsProxy) proxies, bool hasProxies, string manifestFile,
        string bowerAdditionalParameters, PackageJsonDto jsonManifest)
    {
        _logger.PackageManagerFallback(ResolvingModuleType.Bower.ToString(), manifestFile);
        var dependencyTree = "";
        var registryFails = false;
        try
        {
            if (_fileSystem.FileExists(bowerRcFilePath))
            {
                var originalRegistryFileContents = await _fileSystem.ReadFileAsync(bowerRcFilePath);
                originalBowerRcContent = originalRegistryFileContents;
                bowerRcHasUserEnvVariables = BowerRcHasUserEnvVariables(originalBowerRcContent);
                if (bowerRcHasUserEnvVariables)
                {
                    // Rewrites the file before the registry is parsed below, so that parse sees
                    // the content with environment variables removed.
                    ChangeUserEnvVariablesInBowerRcFile(bowerRcFilePath, originalBowerRcContent, proxies);
                }

                // RegistryFails checks the registry URL and any listed resolvers.
                var registryContent = _jsonFileParser.Parse<BowerRegistryJsonDto>(bowerRcFilePath);
                registryFails = await RegistryFails(registryContent);
                if (registryFails)
                {
                    // ChangeRegistry also writes the proxies, so the proxy branch is not needed in
                    // this case.
                    ChangeRegistry(bowerRcFilePath, registryContent, proxies);
                }
                else if (hasProxies)
                {
                    await AppendProxyToBowerRc(bowerRcFilePath, proxies);
                }
            }
            else if (hasProxies)
            {
                CreateBowerRcFile(bowerRcFilePath, proxies);
            }

            // Dependencies are resolved before dev dependencies, and their outputs are appended in
            // that order.
            if (!jsonManifest.Dependencies.IsNullOrEmpty())
            {
                dependencyTree += await BuildDependencies(jsonManifest.Dependencies, workingDirectory, bowerAdditionalParameters);
            }

            if (!jsonManifest.DevDependencies.IsNullOrEmpty())
            {
                dependencyTree += await BuildDependencies(jsonManifest.DevDependencies, workingDirectory, bowerAdditionalParameters);
            }
        }
        catch (Exception e)
        {
            _logger.PackageManagerFailed(ResolvingModuleType.Bower.ToString(), nameof(BowerService), nameof(ResolvePartialResults),
                $"Unexpected error while resolving {manifestFile}", e);
            _isPartialResults = true;
        }
        finally
        {
            // Restores .bowerrc only when one of the three rewrites could have happened. A file
            // created just for proxies is restored with empty content.
            if (registryFails || hasProxies || bowerRcHasUserEnvVariables)
                _fileSystem.RestoreContent(bowerRcFilePath, originalBowerRcContent);
        }

        return dependencyTree;
    }

    /// <summary>
    /// Strips each version spec down to the text after its last '#', e.g. "org/lib#~1.2.0" becomes
    /// "~1.2.0", then runs the per-dependency tree command. Each successful output is prefixed with
    /// a newline so the blocks stay on separate lines for the row parser.
    /// </summary>
    private async Task<string> BuildDependencies(Dictionary<string, string> dependenciesDictionary, string workingDirectory, string bowerAdditionalParameters)
    {
        var dependencyTree = string.Empty;
        foreach (var (dependency, version) in dependenciesDictionary)
        {
            var innerVersion = version;
            var shrinkedVersionArray = innerVersion.Split("#");
            innerVersion = shrinkedVersionArray[^1];
            shrinkedVersionArray = innerVersion.Split("#");
            innerVersion = shrinkedVersionArray[^1];

            // Unsafe names or versions are skipped and mark the result partial rather than failing
            // the scan.
            if (!IsSafeCommandArgument(dependency) || !IsSafeCommandArgument(innerVersion))
            {
                _isPartialResults = true;
                continue;
            }
            
            var dependencyResult = await _bowerCommandExecutor.GetDependencyTreeForDependency(workingDirectory, dependency, innerVersion, bowerAdditionalParameters);
            if (dependencyResult.ExitCode == 0)
            {
                dependencyTree += $"\n{dependencyResult.Output}";
            }
            else
            {
                _isPartialResults = true;
            }
        }

        return dependencyTree;
    }

    /// <summary>
    /// Null or empty values count as safe.
    /// </summary>
    private static bool IsSafeCommandArgument(string value) =>
        string.IsNullOrEmpty(value) || value.IndexOfAny(UnsafeCommandCharacters) < 0;

    /// <summary>
    /// Receives the .bowerrc content, not a path, and parses it as a string. Content that parses to
    /// null is treated as having user environment variables, which makes the caller rewrite the
    /// file.
    /// </summary>
    private bool BowerRcHasUserEnvVariables(string registryFilePath)
    {
        var registryFileContents = _jsonFileParser.ParseString<BowerRegistryJsonDto>(registryFilePath);

        if (registryFileContents == null)
        {
            return true;
        }

        return registryFileContents.HasUserDefineEnvVariables();
    }

    /// <summary>
    /// An unreachable registry counts as failing. Otherwise a .bowerrc without resolvers passes,
    /// and one with resolvers fails unless every resolver is installed.
    /// </summary>
    private async Task<bool> RegistryFails(BowerRegistryJsonDto registry)
    {
        if (_restClient.UrlIsUnreachableAllow302Message(registry.Registry))
        {
            return true;
        }

        if (registry.Resolvers == null)
        {
            return false;
        }

        return !await ResolversAreInstalled(registry.Resolvers);
    }

    /// <summary>
    /// Stops at the first unsafe or not-installed resolver; an empty list counts as installed.
    /// </summary>
    private async Task<bool> ResolversAreInstalled(IEnumerable<string> resolvers)
    {
        foreach (var resolver in resolvers)
        {
            if (!IsSafeCommandArgument(resolver))
            {
                return false;
            }

            var resolverResult = await _bowerCommandExecutor.IsResolverInstalled(resolver);
            if (resolverResult.ExitCode != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Replaces the registry with the public Bower registry and drops resolvers, keeping other
    /// settings. A null registry yields a file holding only the proxies.
    /// </summary>
    private static void ChangeRegistry(string bowerRcFile, BowerRegistryJsonDto registry, (string httpProxy, string httpsProxy) proxies)
    {
        if (registry != null)
        {
            registry.Registry = RegistryUrl;
            registry.Resolvers = null;
        }

        CreateBowerRcFile(bowerRcFile, proxies, registry);
    }

    /// <summary>
    /// A null parse result is written as a new file holding only the proxies.
    /// </summary>
    private void ChangeUserEnvVariablesInBowerRcFile(string bowerRcPath, string bowerRcContent, (string httpProxy, string httpsProxy) proxies)
    {
        var registryFileContents = _jsonFileParser.ParseString<BowerRegistryJsonDto>(bowerRcContent);
        registryFileContents?.RemoveAllEnvVariables();

        CreateBowerRcFile(bowerRcPath, proxies, registryFileContents);
    }

    /// <summary>
    /// Keeps the existing settings and only overlays the proxy values.
    /// </summary>
    private async Task AppendProxyToBowerRc(string bowerRcFile, (string httpProxy, string httpsProxy) proxies)
    {
        var registryFileContents = JsonConvert.DeserializeObject<BowerRegistryJsonDto>(await _fileSystem.ReadFileAsync(bowerRcFile));
        CreateBowerRcFile(bowerRcFile, proxies, registryFileContents);
    }

    /// <summary>
    /// Sets each proxy only when its URL is non-empty, so an existing proxy value in the DTO stays
    /// when no matching proxy is configured. File.CreateText overwrites any existing file with the
    /// serialized DTO.
    /// </summary>
    private static void CreateBowerRcFile(string bowerRcFile, (string httpProxy, string httpsProxy) proxies,
        BowerRegistryJsonDto registryJson = null)
    {
        registryJson ??= new BowerRegistryJsonDto();
        var (httpProxy, httpsProxy) = proxies;
        if (!string.IsNullOrEmpty(httpProxy))
        {
            registryJson.Proxy = httpProxy;
        }
        
        if (!string.IsNullOrEmpty(httpsProxy))
        {
            registryJson.HttpsProxy = httpsProxy;
        }
        
        using var file = File.CreateText(bowerRcFile);
        new JsonSerializer().Serialize(file, registryJson);
    }
}
