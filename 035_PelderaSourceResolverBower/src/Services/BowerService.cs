/*
 * Resolves a Bower project's dependency tree by running Bower commands through
 * IBowerCommandExecutor. Around those commands it temporarily rewrites .bowerrc to inject proxies,
 * strip ${...} settings or switch to the public registry. ResolveDependencyTree chooses between a
 * full mode, with one tree command for the project, and a partial mode, with one command per
 * declared dependency that tolerates failures. The raw text is then parsed by BowerTextTreeRow.
 * Every rewrite is undone in a finally block by writing back the content read beforehand.
 */
using Peldera.SourceResolver.Bower.Models;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Bower.Proxy;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;
using File = System.IO.File;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Bower.Services
{
    public sealed class BowerService : IBowerService
    {
        private readonly IJsonFileParser _jsonFileParser;
        private readonly IBowerCommandExecutor _bowerCommandExecutor;
        private readonly IScanArguments _scanArguments;
        private readonly IFileSystem _fileSystem;
        private readonly IBowerProxyBuilder _proxyBuilder;

        /// <summary>
        /// Set to true whenever partial resolution loses data and reset only by the constructor, so
        /// it reflects every earlier call made on this instance.
        /// </summary>
        private bool _isPartialResults;

        public BowerService(IJsonFileParser jsonFileParser, IBowerCommandExecutor bowerCommandExecutor,
            IScanArgumentsProvider scanArgumentsProvider, IFileSystem fileSystem, IBowerProxyBuilder proxyBuilder, 
            IRestClient restClient, IExtendedLogger logger)
        {
            _jsonFileParser = jsonFileParser;
            _bowerCommandExecutor = bowerCommandExecutor;
            // The scan arguments are read once here and reused for every call.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _fileSystem = fileSystem;
            _proxyBuilder = proxyBuilder;
            _isPartialResults = false;
            _restClient = restClient;
            _logger = logger;
        }

        /// <summary>
        /// Replacement registry written into .bowerrc when the configured registry is unreachable
        /// or a listed resolver is not installed.
        /// </summary>
        private const string RegistryUrl = "http://registry.bower.io";
        private readonly IRestClient _restClient;
        private readonly IExtendedLogger _logger;

        public bool IsPartialResults()
        {
            return _isPartialResults;
        }

        public Task<bool> IsInstalled()
        {
            return _bowerCommandExecutor.IsInstalled();
        }

        public async Task<IReadOnlyCollection<BowerTextTreeRow>> ResolveDependencyTree(string workingDirectory,
            string bowerRcFilePath)
        {
            // This check runs outside the try block, so a failure here is not logged by the catch
            // below.
            await _bowerCommandExecutor.CheckBowerDependencyTreeIsInstalled(workingDirectory);

            var manifestFile = System.IO.Path.Combine(workingDirectory, Constants.ManifestFileName);

            try
            {
                // bowerAdditionalParameters stays null when no Bower-specific parameters were
                // supplied.
                _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Bower, out var bowerAdditionalParameters);
                var proxies = _proxyBuilder.GetProxy(_scanArguments.Proxies);
                var hasProxies = !string.IsNullOrEmpty(proxies.Http) || !string.IsNullOrEmpty(proxies.Https);
                // This empty string is the content that gets restored when no .bowerrc existed
                // beforehand. The resolve methods receive it by value and read the real file
                // content into their own copy.
                var originalBowerRcContent = string.Empty;

                // When the given path is missing, the code falls back to .bowerrc in the working
                // directory. That file may be missing too, in which case it is created only if
                // proxies are set.
                if (!_fileSystem.FileExists(bowerRcFilePath))
                {
                    bowerRcFilePath = System.IO.Path.Combine(workingDirectory, Constants.ConfigurationFileName);
                }

                // The manifest is parsed before either mode runs, because partial mode needs its
                // dependency maps and the final parse needs its Name to drop the project's own
                // row.
                var jsonManifest = _jsonFileParser.Parse<PackageJsonDto>(manifestFile);

                string bowerRaw;
                if (_scanArguments.ShouldResolvePartialResults)
                {
                     bowerRaw = await ResolvePartialResults(workingDirectory, bowerRcFilePath, originalBowerRcContent, false,
                        proxies, hasProxies, manifestFile, bowerAdditionalParameters, jsonManifest);
                }
                else
                {
                    bowerRaw = await ResolveFullResults(workingDirectory, bowerRcFilePath, hasProxies,
                        originalBowerRcContent, proxies, bowerAdditionalParameters);
                }

                // Parsing throws on any unexpected line. That exception reaches the catch below as
                // well.
                return BowerTextTreeRow.ParseBowerDependencyTreeOutput(jsonManifest.Name, bowerRaw);
            }
            catch (Exception e)
            {
                // The exception is logged and then rethrown unchanged, so callers still see it.
                _logger.Warning($"Failed to resolve dependencies from file {manifestFile} due to an error", e);
                throw;
            }
        }

        /// <summary>
        /// The .bowerrc file is touched only when a proxy is configured. An existing file is read
        /// and then rewritten with the proxies merged in. A missing file is created holding only
        /// the proxies.
        /// </summary>
        private async Task<string> ResolveFullResults(string workingDirectory, string bowerRcFilePath,
            bool hasProxies, string originalBowerRcContent,
            (string Http, string Https) proxies, string bowerAdditionalParameters)
        {
            if (hasProxies)
            {
                if (_fileSystem.FileExists(bowerRcFilePath))
                {
                    originalBowerRcContent = await _fileSystem.ReadFileAsync(bowerRcFilePath);
                    AppendProxyToBowerRc(bowerRcFilePath, proxies);
                }
                else
                {
                    CreateBowerRcFile(bowerRcFilePath, proxies);
                }
            }

            // The finally block restores .bowerrc even when the command throws. The command's exit
            // code is not examined, and Output is returned as is.
            try
            {
                return (await _bowerCommandExecutor.GetDependencyTree(workingDirectory, bowerAdditionalParameters)).Output;
            }
            finally
            {
                if (hasProxies)
                {
                    _fileSystem.RestoreContent(bowerRcFilePath, originalBowerRcContent);
                }
            }
        }

        /// <summary>
        /// Exceptions raised inside the try block do not propagate. They are logged, the results
        /// are flagged as partial, and whatever tree text has already accumulated is returned.
        /// </summary>
        private async Task<string> ResolvePartialResults(string workingDirectory, string bowerRcFilePath,
            string originalBowerRcContent, bool bowerRcHasUserEnvVariables,
            (string Http, string Https) proxies, bool hasProxies, string manifestFile, string bowerAdditionalParameters,
            PackageJsonDto jsonManifest)
        {
            var dependencyTree = "";
            var registryFails = false;
            _logger.Info($"BowerService is working with partial results logic");
            try
            {
                // Order matters here. Placeholders are stripped first, so the Parse below reads
                // the rewritten file and the registry check sees the cleaned settings.
                if (_fileSystem.FileExists(bowerRcFilePath))
                {
                    originalBowerRcContent = await _fileSystem.ReadFileAsync(bowerRcFilePath);
                    // When the content parses to null, for example from an empty file, it counts
                    // as having variables. The file is then replaced by one holding only the
                    // proxies.
                    bowerRcHasUserEnvVariables = BowerRcHasUserEnvVariables(originalBowerRcContent);
                    if (bowerRcHasUserEnvVariables)
                    {
                        ChangeUserEnvVariablesInBowerRcFile(bowerRcFilePath, originalBowerRcContent, proxies);
                    }

                    var registryContent =
                        _jsonFileParser.Parse<BowerRegistryJsonDto>(bowerRcFilePath);

                    // ChangeRegistry also merges the proxies, which is why AppendProxyToBowerRc
                    // runs only in the else branch.
                    registryFails = await RegistryFails(registryContent);
                    if (registryFails)
                    {
                        ChangeRegistry(bowerRcFilePath, registryContent, proxies);
                    }
                    else if (hasProxies)
                    {
                        AppendProxyToBowerRc(bowerRcFilePath, proxies);
                    }
                }
                else if (hasProxies)
                {
                    CreateBowerRcFile(bowerRcFilePath, proxies);
                }

                // Dependencies are processed before devDependencies and their text is
                // concatenated. A null or empty map is skipped.
                if (!jsonManifest.Dependencies.IsNullOrEmpty())
                {
                    dependencyTree += await BuildDependencies(jsonManifest.Dependencies, workingDirectory,
                        bowerAdditionalParameters);
                }

                if (!jsonManifest.DevDependencies.IsNullOrEmpty())
                {
                    dependencyTree += await BuildDependencies(jsonManifest.DevDependencies, workingDirectory,
                        bowerAdditionalParameters);
                }
            }
            catch (Exception e)
            {
                _logger.Warning($"Failed to retrieve dependencies from file {manifestFile} due to an error", e);
                _isPartialResults = true;
            }
            finally
            {
                // Restores the file whenever any rewrite may have happened. If the exception came
                // before RegistryFails ran, registryFails is still false and the other two flags
                // decide.
                if (registryFails || hasProxies || bowerRcHasUserEnvVariables)
                {
                    _fileSystem.RestoreContent(bowerRcFilePath, originalBowerRcContent);
                }
            }

            return dependencyTree;
        }

        /// <summary>
        /// Runs one tree command per entry and concatenates each successful output after a newline.
        /// A non-zero exit code drops that entry's output, flags the results as partial and moves
        /// on to the next entry.
        /// </summary>
        private async Task<string> BuildDependencies(Dictionary<string, string> dependenciesDictionary,
            string workingDirectory,
            string bowerAdditionalParameters)
        {
            var dependencyTree = string.Empty;
            foreach (var (dependencyName, dependencyValue) in dependenciesDictionary)
            {
                // Keeps the text after the last "#". For example, "owner/repo#1.2.3" gives
                // "1.2.3", and "~1.2.3" is returned unchanged.
                var dependencyData = dependencyValue.Split("#").Last().Split("#").Last();
                var depTree = await _bowerCommandExecutor.GetDependencyTreeForDependency(workingDirectory,
                    dependencyName,
                    dependencyData, bowerAdditionalParameters);
                if (depTree.ExitCode == 0)
                {
                    dependencyTree += "\n" + depTree.Output;
                }
                else
                {
                    _isPartialResults = true;
                }
            }

            return dependencyTree;
        }

        /// <summary>
        /// This method is called with the file's text and parses it as JSON.
        /// </summary>
        private bool BowerRcHasUserEnvVariables(string registryFilePath)
        {
            var registry = _jsonFileParser.ParseString<BowerRegistryJsonDto>(registryFilePath);
            return registry is null || registry.HasUserDefineEnvVariables();
        }

        /// <summary>
        /// Checks whether the rest client reports the registry URL as unreachable. If the URL is
        /// reachable, the configured resolvers are checked next, and a null Resolvers list counts
        /// as passing.
        /// </summary>
        private async Task<bool> RegistryFails(BowerRegistryJsonDto registry)
        {
            if (_restClient.UrlIsUnreachableAllow302Message(registry.Registry))
            {
                return true;
            }

            return registry.Resolvers != null && !await ResolversAreInstalled(registry.Resolvers);
        }

        /// <summary>
        /// Stops at the first resolver whose check returns a non-zero exit code.
        /// </summary>
        private async Task<bool> ResolversAreInstalled(IEnumerable<string> resolvers)
        {
            foreach (var resolver in resolvers)
            {
                if ((await _bowerCommandExecutor.IsResolverInstalled(resolver)).ExitCode != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the registry URL and the resolvers are replaced. Every other setting is written
        /// back together with the proxies.
        /// </summary>
        private void ChangeRegistry(string bowerRcFile, BowerRegistryJsonDto registry, (string Http, string Https) proxies)
        {
            if (registry != null)
            {
                registry.Registry = RegistryUrl;
                registry.Resolvers = null;
            }
            CreateBowerRcFile(bowerRcFile, proxies, registry);
        }

        /// <summary>
        /// Fields containing placeholders are set to null before the file is rewritten. Content
        /// that parses to null produces a file holding only the proxies.
        /// </summary>
        private void ChangeUserEnvVariablesInBowerRcFile(string bowerRcPath, string bowerRcContent,
            (string Http, string Https) proxies)
        {
            var bowerRcFileContent = _jsonFileParser.ParseString<BowerRegistryJsonDto>(bowerRcContent);
            bowerRcFileContent?.RemoveAllEnvVariables();
            CreateBowerRcFile(bowerRcPath, proxies, bowerRcFileContent);
        }

        /// <summary>
        /// Reads through JsonConvert rather than _jsonFileParser. A null result, for example from
        /// an empty file, becomes a fresh DTO in CreateBowerRcFile.
        /// </summary>
        private void AppendProxyToBowerRc(string bowerRcFile, (string Http, string Https) proxies)
        {
            var registry = JsonConvert.DeserializeObject<BowerRegistryJsonDto>(_fileSystem.ReadFile(bowerRcFile));
            CreateBowerRcFile(bowerRcFile, proxies, registry);
        }

        /// <summary>
        /// Empty proxy values leave any existing Proxy or HttpsProxy untouched. The default
        /// JsonSerializer writes C# property names, apart from the three keys mapped by
        /// JsonProperty.
        /// </summary>
        private void CreateBowerRcFile(string bowerRcFile, (string Http, string Https) proxies,
            BowerRegistryJsonDto registryJson = null)
        {
            if (registryJson == null)
            {
                registryJson = new BowerRegistryJsonDto();
            }
            var (http, https) = proxies;
            if (!string.IsNullOrEmpty(http))
            {
                registryJson.Proxy = http;
            }

            if (!string.IsNullOrEmpty(https))
            {
                registryJson.HttpsProxy = https;
            }

            // File.CreateText truncates or creates the file and writes through System.IO directly,
            // not through _fileSystem.
            using var file = File.CreateText(bowerRcFile);
            var serializer = new JsonSerializer();
            serializer.Serialize(file, registryJson);
        }
    }
}
