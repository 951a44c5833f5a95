/*
 * Prepares a project's Bower configuration file before Bower commands run and puts it back
 * afterwards. PrepareDependencyResolution saves the existing file content, or falls back to a
 * .bowerrc in the working directory when the given path does not exist. Depending on
 * ShouldResolvePartialResults and on whether any proxy was configured, it then rewrites the file:
 * it adds proxy settings, strips user environment variables, or replaces an unreachable registry
 * or uninstalled resolvers with the public registry. RestoreOriginalState depends on the content
 * saved by the preceding PrepareDependencyResolution call, so the two must be called as a pair on
 * the same instance. Every rewrite goes through WriteBowerRcFile, which overlays the proxies.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Bower.CommandExecution;
using Peldera.SourceResolver.Bower.Models;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Newtonsoft.Json;
using Peldera.Infra;

namespace Peldera.SourceResolver.Bower.DependencyResolution
{
    /// <summary>
    /// Keeps per-call state in _originalFileContent, so one instance must not prepare two projects
    /// at the same time.
    /// </summary>
    public class BowerConfigHandler : IBowerConfigHandler
    {
        private readonly IBowerCommandExecutor  _bowerCommandExecutor;
        private readonly CancellationTokenContext _scanCancellationToken;
        private readonly IJsonFileParser        _jsonFileParser;
        private readonly IScanArguments         _scanArguments;
        private readonly IExtendedLogger        _logger;
        private readonly IFileSystem            _fileSystem;
        private readonly IRestClient            _restClient;
        /// <summary>
        /// ChangeRegistry writes this address as the replacement registry when the configured
        /// registry or its resolvers fail.
        /// </summary>
        private const    string                 RegistryUrl         = "http://registry.bower.io";
        /// <summary>
        /// An empty value means no config file existed before preparation, and RestoreOriginalState
        /// then deletes the file instead of restoring it.
        /// </summary>
        private          string                 _originalFileContent;
        private readonly bool                   _hasProxies;
        private readonly string                 _httpProxy;
        private readonly string                 _httpsProxy;

        public BowerConfigHandler(ICancellationTokenProvider cancellationTokenProvider,
            IScanArgumentsProvider                           scanArgumentsProvider,
            IBowerCommandExecutor                            bowerCommandExecutor,
            IProxyBuilder                                    proxyBuilder,
            IJsonFileParser                                  jsonFileParser,
            IFileSystem                                      fileSystem,
            IRestClient                                      restClient,
            IExtendedLogger                                  logger)
        {
            _scanCancellationToken = cancellationTokenProvider.GetScanCancellationToken();
            _scanArguments         = scanArgumentsProvider.GetScanArguments();
            _bowerCommandExecutor  = bowerCommandExecutor;
            _jsonFileParser        = jsonFileParser;
            _fileSystem            = fileSystem;
            _restClient            = restClient;
            _logger                = logger;
            // Proxies are computed once from the scan arguments; _hasProxies is true when either
            // the HTTP or the HTTPS proxy is non-empty.
            _httpProxy             = proxyBuilder.GetHttpProxy(_scanArguments.Proxies, false);
            _httpsProxy            = proxyBuilder.GetHttpsProxy(_scanArguments.Proxies, false);
            _hasProxies            = !string.IsNullOrEmpty(_httpProxy) || !string.IsNullOrEmpty(_httpsProxy);
        }

        public async Task PrepareDependencyResolution(string workingDirectory, string configFilePath)
        {
            // Reset on each call so that content from a previous project cannot be restored into
            // this one.
            _originalFileContent = string.Empty;
            if (_fileSystem.File.Exists(configFilePath))
            {
                _originalFileContent = await _fileSystem.File.ReadAllTextAsync(configFilePath, _scanCancellationToken.ScanCombinedCancellationToken);
            }
            else
            {
                // With no existing file, any new file goes to workingDirectory/.bowerrc, the same
                // path RestoreOriginalState deletes.
                configFilePath = _fileSystem.Path.Combine(workingDirectory, ".bowerrc");
            }

            // Partial-results mode takes precedence; when it is off, configured proxies only
            // trigger the simpler proxy rewrite.
            if (_scanArguments.ShouldResolvePartialResults)
            {
                await UpdateConfigFileCloud(configFilePath);
            }
            else if (_hasProxies)
            {
                await UpdateConfigFileScaResolver(configFilePath);
            }
        }

        public void RestoreOriginalState(string workingDirectory, string configFilePath)
        {
            // No original content means any file prepare wrote is a new .bowerrc, so the path is
            // rebuilt the same way prepare built it and the file is removed.
            if (_originalFileContent.IsNullOrEmpty())
            {
                configFilePath = _fileSystem.Path.Combine(workingDirectory, ".bowerrc");
                _fileSystem.DeleteFile(configFilePath, _logger);
                return;
            }

            // The original text is written back only in the two modes where prepare may have
            // changed the file. The async restore is blocked on synchronously because this method
            // returns void.
            if (_scanArguments.ShouldResolvePartialResults)
            {
                _fileSystem.RestoreContentAsync(configFilePath, _originalFileContent, _logger, _scanCancellationToken.ScanCombinedCancellationToken).GetAwaiter().GetResult();
            }
            else if (_hasProxies)
            {
                _fileSystem.RestoreContentAsync(configFilePath, _originalFileContent, _logger, _scanCancellationToken.ScanCombinedCancellationToken).GetAwaiter().GetResult();
            }
        }

        private async Task UpdateConfigFileScaResolver(string configFilePath)
        {
            // With no original file, a new file is written that holds only the proxy fields.
            if (_originalFileContent.IsNullOrEmpty())
            {
                await WriteBowerRcFile(configFilePath);
                return;
            }

            // An existing file is re-read from disk and rewritten with the proxies overlaid.
            await AppendProxyToBowerRc(configFilePath);
        }

        private async Task UpdateConfigFileCloud(string configFilePath)
        {
            // When there is no original file and no proxy, nothing is written;
            // RestoreOriginalState still attempts the delete.
            if (_originalFileContent.IsNullOrEmpty())
            {
                if (_hasProxies)
                    await WriteBowerRcFile(configFilePath);
                return;
            }

            if (BowerRcHasUserEnvVariables())
                await ChangeUserEnvVariablesInBowerRcFile(configFilePath);

            var registryContent = _jsonFileParser.Parse<BowerRegistryJsonDto>(configFilePath);
            // A failing registry is replaced, and WriteBowerRcFile also adds the proxies.
            // Otherwise the proxies alone are appended when configured.
            if (await RegistryFails(registryContent))
            {
                _logger.Info($"The defined registry in bower configuration file is not reachable and will be changed.");
                await ChangeRegistry(configFilePath, registryContent);
            }
            else if (_hasProxies)
            {
                await AppendProxyToBowerRc(configFilePath);
            }
        }

        private bool BowerRcHasUserEnvVariables()
        {
            var details = _jsonFileParser.ParseString<BowerRegistryJsonDto>(_originalFileContent);
            return details is null || details.HasUserDefineEnvVariables();
        }

        private async Task<bool> RegistryFails(BowerRegistryJsonDto registry)
        {
            // Failure is reported first when the registry URL is judged unreachable by a HEAD
            // request. A missing resolvers list counts as success, and any uninstalled resolver
            // counts as failure.
            if (await _restClient.UrlIsUnreachableAllow302Message(registry.Registry, RestSharp.Method.HEAD))
                return true;
            if (registry.Resolvers is null)
                return false;
            return !await ResolversAreInstalled(registry.Resolvers);
        }

        private async Task<bool> ResolversAreInstalled(IEnumerable<string> resolvers)
        {
            // Returns false at the first resolver whose check exits non-zero; an empty list counts
            // as all installed.
            foreach (var resolver in resolvers)
            {
                var result = await _bowerCommandExecutor.IsResolverInstalled(resolver);
                if (result.ExitCode != 0)
                    return false;
            }

            return true;
        }

        private async Task ChangeRegistry(string bowerRcFile, BowerRegistryJsonDto registry)
        {
            // Clearing Resolvers means Bower no longer needs them. A null registry leaves
            // WriteBowerRcFile to write a file with only the proxies.
            if (registry is not null)
            {
                registry.Registry  = RegistryUrl;
                registry.Resolvers = null;
            }

            await WriteBowerRcFile(bowerRcFile, registry);
        }

        private async Task ChangeUserEnvVariablesInBowerRcFile(string bowerRcPath)
        {
            var content = _jsonFileParser.ParseString<BowerRegistryJsonDto>(_originalFileContent);
            // A null parse result is passed on as null, which produces a proxies-only file.
            content?.RemoveAllEnvVariables();
            _logger.Info($"User environment variables removed from bower configuration file.");
            await WriteBowerRcFile(bowerRcPath, content);
        }

        private async Task AppendProxyToBowerRc(string bowerRcFile)
        {
            // Reads the current file rather than _originalFileContent, so earlier rewrites in the
            // same preparation are kept.
            var content = JsonConvert.DeserializeObject<BowerRegistryJsonDto>(await _fileSystem.ReadFileAsync(bowerRcFile, _logger, _scanCancellationToken.ScanCombinedCancellationToken));
            await WriteBowerRcFile(bowerRcFile, content);
        }

        private async Task WriteBowerRcFile(string bowerRcFile, BowerRegistryJsonDto registryJson = null)
        {
            // A null DTO becomes an empty one. Each non-empty proxy overwrites its field, and an
            // empty proxy leaves any existing value in place.
            registryJson ??= new BowerRegistryJsonDto();
            if (!string.IsNullOrEmpty(_httpProxy))
            {
                _logger.Info($"Proxy added to bower configuration file.");
                registryJson.Proxy = _httpProxy;
            }

            if (!string.IsNullOrEmpty(_httpsProxy))
            {
                _logger.Info($"Proxy added to bower configuration file.");
                registryJson.HttpsProxy = _httpsProxy;
            }

            // Replaces the whole file with the serialized DTO.
            await _fileSystem.File.WriteAllTextAsync(bowerRcFile, JsonConvert.SerializeObject(registryJson), _scanCancellationToken.ScanCombinedCancellationToken);
        }
    }
}
