/*
 * Retries dependency installation one package at a time when a normal Yarn install is not usable.
 * It reads the root package.json and clears the Yarn cache. It then rewrites the `dependencies`
 * and `devDependencies` objects of the root and workspace manifests to `{}` and picks a registry.
 * Finally it has the Yarn command executor add each package listed in the saved original contents.
 * The manifests are written back from their original text in a finally block. The result maps each
 * manifest path to the packages that could not be installed.
 */
using System.Text.RegularExpressions;

using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Yarn.Services;

public sealed class YarnFallbackService : IYarnFallbackService
{
    /// <summary>
    /// `[^}]*` stops at the first closing brace, so only objects without nested braces are matched
    /// whole. The leading quote keeps `peerDependencies` and `devDependencies` from matching.
    /// </summary>
    private const string DependenciesRegex = "\"dependencies\"\\s*:\\s*{[^}]*}";
    private const string DevDependenciesRegex = "\"devDependencies\"\\s*:\\s*{[^}]*}";

    private readonly IYarnCommandExecutor _yarnCommandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IRestClient _restClient;
    private readonly CancellationTokenContext _cancellationToken;

    public YarnFallbackService(IYarnCommandExecutor yarnCommandExecutor, IExtendedLogger logger, IFileSystem fileSystem, IRestClient restClient, ICancellationTokenProvider cancellationTokenProvider)
    {
        _yarnCommandExecutor = yarnCommandExecutor;
        _fileSystem = fileSystem;
        _logger = logger;
        _restClient = restClient;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task<IDictionary<string, IEnumerable<MissingPackage>>> ApplyFallbackSystem(
        string workingDirectory, string packageJsonFilePath, IReadOnlySet<WorkspaceFile> workspacesFiles,
        bool ignoreDevDependencies = false)
    {
        // Read before the try block, so a read failure propagates and nothing is cleaned or
        // restored.
        var originalFileContent = await _fileSystem.ReadFileAsync(packageJsonFilePath, _logger, _cancellationToken.ScanCombinedCancellationToken);
        var failedToInstall = new Dictionary<string, IEnumerable<MissingPackage>>();

        try
        {
            await _yarnCommandExecutor.CleanYarnCache(workingDirectory);
            CleanDependencies(workingDirectory, packageJsonFilePath, originalFileContent, workspacesFiles);

            var registryInUse = await _yarnCommandExecutor.GetYarnRegistryInUse(workingDirectory);
            // The default registry is chosen only when a configured, non-empty registry fails a
            // HEAD reachability check. Example: Yarn registry reachable gives false, so the npm
            // registry is tested; if that one is unreachable, the result is true.
            var useDefaultRegistry = !string.IsNullOrEmpty(registryInUse)
                                     && await _restClient.UrlIsUnreachable(registryInUse, RestSharp.Method.HEAD);
            if (!useDefaultRegistry)
            {
                registryInUse = await _yarnCommandExecutor.GetNpmRegistryInUse(workingDirectory);
                useDefaultRegistry = !string.IsNullOrEmpty(registryInUse)
                                     && await _restClient.UrlIsUnreachable(registryInUse, RestSharp.Method.HEAD);
            }

            // Installs are driven by the saved original content, because the manifest on disk no
            // longer lists dependencies at this point.
            var failedMain = await _yarnCommandExecutor.InstallMainFileDependencies(workingDirectory, originalFileContent, ignoreDevDependencies, useDefaultRegistry);
            var failedWorkspaces = await _yarnCommandExecutor.InstallWorkspacesFilesDependencies(workingDirectory, workspacesFiles, ignoreDevDependencies, useDefaultRegistry);
            // The root result is keyed by the given package.json path, and workspace results are
            // keyed by their relative paths.
            failedToInstall.Add(packageJsonFilePath, failedMain);
            failedToInstall.AddRange(failedWorkspaces);
        }
        catch (Exception e)
        {
            // Any exception is logged and swallowed. The returned map then holds only the entries
            // added before the failure, which may be none.
            _logger.Warning(e.Message, e);
        }
        finally
        {
            RestoreFiles(packageJsonFilePath, originalFileContent, workspacesFiles);
        }
        return failedToInstall;
    }

    private void CleanDependencies(string workingDirectory, string packageJsonFilePath, string originalFileContent, IReadOnlySet<WorkspaceFile> workspacesFiles)
    {
        CleanPackageDependencies(packageJsonFilePath, originalFileContent);
        foreach (var workspaceFile in workspacesFiles)
        {
            var fullPath = workspaceFile.FullPath;
            var fileContent = workspaceFile.OriginalContent;
            CleanPackageDependencies(fullPath, fileContent);
        }
    }

    private void RestoreFiles(string packageJsonFilePath, string originalFileContent, IReadOnlySet<WorkspaceFile> workspacesFiles)
    {
        // Empty originals are not written back, so such files keep whatever the cleaning step
        // wrote.
        if (!string.IsNullOrEmpty(originalFileContent))
        {
            _fileSystem.WriteFile(packageJsonFilePath, originalFileContent);
        }

        foreach (var workspaceFile in workspacesFiles)
        {
            var fullPath = workspaceFile.FullPath;
            var fileContent = workspaceFile.OriginalContent;
            if (!string.IsNullOrEmpty(fileContent))
            {
                _fileSystem.WriteFile(fullPath, fileContent);
            }
        }
    }

    private void CleanPackageDependencies(string packageJsonFilePath, string fileContent)
    {
        // Example: `"dependencies": { "a": "1" }` becomes `"dependencies": {}`. Regex.Replace
        // rewrites every match in the text.
        fileContent = ReplaceJsonObject(DependenciesRegex, fileContent, "\"dependencies\": {}");
        fileContent = ReplaceJsonObject(DevDependenciesRegex, fileContent, "\"devDependencies\": {}");
        _logger.Info($"Cleaned dependencies partially as fallback on file '{packageJsonFilePath}'");
        _fileSystem.WriteFile(packageJsonFilePath, fileContent);
    }

    private static string ReplaceJsonObject(string pattern, string fileContent, string replacement)
    {
        if (!string.IsNullOrEmpty(fileContent))
        {
            fileContent = Regex.Replace(fileContent, pattern, replacement);
        }

        return fileContent;
    }
}
