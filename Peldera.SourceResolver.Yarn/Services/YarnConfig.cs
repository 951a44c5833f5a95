/*
 * Rewrites Yarn configuration files in place. Cleaning drops lines whose `yarnPath`/`yarn-path`
 * points to a missing file, plus lines with a `${...}` reference whose content lacks `-fallback`.
 * Proxy building replaces any proxy lines with `proxy`/`https-proxy` entries taken from the scan
 * arguments. Both public methods apply the per-file step to each given path in sequence and treat
 * a null list as empty. All file access uses the scan's combined cancellation token.
 */
using System.Text.RegularExpressions;

using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using System.IO.Abstractions;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

namespace Peldera.SourceResolver.Yarn.Services;

public sealed class YarnConfig : IYarnConfig
{
    private readonly IProxyBuilder _proxyBuilder;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;
    private readonly CancellationTokenContext _cancellationToken;
    /// <summary>
    /// Matches `yarnPath` or `yarn-path` anywhere in a line, case-insensitively, with an optional
    /// colon and an optional opening quote; the same quote must close the `path` group. Example:
    /// `yarnPath: ".yarn/releases/yarn.cjs"` captures `.yarn/releases/yarn.cjs`.
    /// </summary>
    private readonly Regex _yarnPathRegex = new("(yarnPath|yarn-path)\\s*:?\\s*(?<d1>['|\"]?)(?<path>.*)(\\k<d1>)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Greedy capture, so `${A}-${B}` yields `A}-${B` as a single `envvar` value.
    /// </summary>
    private readonly Regex _envVarRegex = new("\\$\\{(?<envvar>.*)\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public YarnConfig(IProxyBuilder proxyBuilder, IFileSystem fileSystem, IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger, ICancellationTokenProvider cancellationTokenProvider)
    {
        _proxyBuilder = proxyBuilder;
        _fileSystem = fileSystem;
        _logger = logger;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task CleanYarnConfig(IEnumerable<string> configFiles)
    {
        await IterateConfigFiles(configFiles, CleanYarnConfig);
    }

    public async Task BuildProxies(IEnumerable<string> configFiles)
    {
        await IterateConfigFiles(configFiles, BuildProxies);
    }

    private async Task CleanYarnConfig(string config)
    {
        // Missing config files are skipped silently.
        if (!_fileSystem.File.Exists(config))
        {
            return;
        }

        var lines = await _fileSystem.File.ReadAllLinesAsync(config, _cancellationToken.ScanCombinedCancellationToken);
        var toRemove = new List<string>();
        foreach (var line in lines)
        {
            // The path check runs first. A line is only tested for `${...}` when it has no
            // yarnPath or its path exists.
            if (CheckYarnPathEnvVarExistsAndIsInvalid(line, config))
            {
                toRemove.Add(line);
            }
            else if (CheckEnvVarExistsAndIsNotFallback(line, config))
            {
                toRemove.Add(line);
            }
        }

        if (!toRemove.IsNullOrEmpty())
        {
            // Lines are removed by text equality, so every copy of a removed line goes. The file
            // is rewritten only when something matched, joined with Environment.NewLine.
            await _fileSystem.WriteFileAsync(config, string.Join(Environment.NewLine, lines.Where(l => !toRemove.Contains(l))), _cancellationToken.ScanCombinedCancellationToken);
        }
    }

    private bool CheckYarnPathEnvVarExistsAndIsInvalid(string line, string config)
    {
        var yarnPathMatch = _yarnPathRegex.Match(line);
        if (!yarnPathMatch.Success)
        {
            return false;
        }

        _logger.Debug($"Found YarnPath at file: {config}");
        var yarnPath = yarnPathMatch.Groups["path"].Value;
        yarnPath = yarnPath.TrimEnd();
        if (!_fileSystem.Path.IsPathRooted(yarnPath))
        {
            // A relative path is resolved against the config file's folder, e.g. `/repo/.yarnrc`
            // with `./yarn.js` gives `/repo/./yarn.js`.
            yarnPath = _fileSystem.Path.Combine(_fileSystem.Path.GetDirectoryName(config) ?? string.Empty, yarnPath);
        }

        if (_fileSystem.File.Exists(yarnPath))
        {
            return false;
        }

        _logger.Debug($"YarnPath: {yarnPath} does not exist and will be ignored");
        return true;
    }

    private bool CheckEnvVarExistsAndIsNotFallback(string line, string config)
    {
        var envVarMatch = _envVarRegex.Match(line);
        if (!envVarMatch.Success)
        {
            return false;
        }

        _logger.Debug($"Found environment variable: {config}");
        var envVar = envVarMatch.Groups["envvar"].Value;
        // Only the presence of `-fallback` in the captured text decides the result; no environment
        // variable is looked up.
        if (envVar.Contains("-fallback"))
        {
            return false;
        }

        _logger.Debug($"Environment variable: {envVar} does not exist and will be ignored");
        return true;
    }

    private async Task BuildProxies(string config)
    {
        var httpProxy = _proxyBuilder.GetHttpProxy(_scanArguments.Proxies, false);
        var httpsProxy = _proxyBuilder.GetHttpsProxy(_scanArguments.Proxies, false);
        // With neither proxy configured, the file is left unchanged and is not created.
        if (string.IsNullOrEmpty(httpProxy) && string.IsNullOrEmpty(httpsProxy))
        {
            return;
        }

        var proxiesToAdd = new List<string>();
        if (!string.IsNullOrEmpty(httpProxy))
        {
            proxiesToAdd.Add($"proxy: \"{httpProxy}\"");
        }

        if (!string.IsNullOrEmpty(httpsProxy))
        {
            proxiesToAdd.Add($"https-proxy: \"{httpsProxy}\"");
        }

        if (!_fileSystem.File.Exists(config))
        {
            // A missing config file is created containing only the new proxy lines.
            await _fileSystem.WriteFileAsync(config, string.Join(Environment.NewLine, proxiesToAdd.ToArray()), _cancellationToken.ScanCombinedCancellationToken);
            return;
        }

        var fileContent = await _fileSystem.ReadFileAsync(config, _logger, _cancellationToken.ScanCombinedCancellationToken);
        // `\r\n` is listed first so CRLF splits as one break. Blank lines are dropped. Any line
        // containing `proxy ` or starting with `proxy:`/`https-proxy:` is dropped before the new
        // entries are appended.
        var content = fileContent.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !line.Contains("proxy ") && !Regex.IsMatch(line, "^\\s*(https-)?proxy:"))
            .Concat(proxiesToAdd)
            .ToArray();
        await _fileSystem.WriteFileAsync(config, string.Join(Environment.NewLine, content), _cancellationToken.ScanCombinedCancellationToken);
    }

    private static async Task IterateConfigFiles(IEnumerable<string> configFiles, Func<string, Task> func)
    {
        if (configFiles == null)
        {
            configFiles = Enumerable.Empty<string>();
        }

        foreach (var config in configFiles)
        {
            await func(config);
        }
    }
}
