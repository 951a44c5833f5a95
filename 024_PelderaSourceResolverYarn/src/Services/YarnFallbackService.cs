/*
 * Retries the installation of a project's packages through yarn after emptying the dependency
 * sections of its package.json files. The root file is read first so its content can be restored.
 * The cache is cleaned, the dependencies and devDependencies objects of the root and of each
 * workspace file are replaced on disk with empty objects, and the configured registry is probed.
 * Installation then runs through the command executor with the original contents, and the failures
 * it reports are collected per file path. The finally block writes the original contents back in
 * every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using RestSharp;
using System.Text.RegularExpressions;
using System.Net;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Yarn.Services;

public sealed class YarnFallbackService : IYarnFallbackService
{
    private const string DependenciesRegex = "\"dependencies\"\\s*:\\s*{[^}]*}";

    private const string DevDependenciesRegex = "\"devDependencies\"\\s*:\\s*{[^}]*}";

    private readonly IYarnCommandExecutor _yarnCommandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IRestClient _restClient;

    public YarnFallbackService(IYarnCommandExecutor yarnCommandExecutor, IExtendedLogger logger, IFileSystem fileSystem, IRestClient restClient)
    {
        _yarnCommandExecutor = yarnCommandExecutor;
        _fileSystem = fileSystem;
        _logger = logger;
        _restClient = restClient;
    }

    public async Task<IDictionary<string, IEnumerable<MissingPackage>>> ApplyFallbackSystem(string workingDirectory, string packageJsonFilePath, IDictionary<string, string> workspacesFiles, bool ignoreDevDependencies = false)
    {
        string originalFileContent = await _fileSystem.ReadFileAsync(packageJsonFilePath);
        var failedToInstall = new Dictionary<string, IEnumerable<MissingPackage>>();
        try
        {
            await _yarnCommandExecutor.CleanYarnCache(workingDirectory);
            CleanDependencies(workingDirectory, packageJsonFilePath, originalFileContent, workspacesFiles);
            string registry = await _yarnCommandExecutor.GetRegistryInUse(workingDirectory);
            // An empty registry skips the probe; otherwise an unreachable registry makes the
            // executor get useDefaultRegistry as true.
            bool useDefaultRegistry = !string.IsNullOrEmpty(registry) && RegistryIsUnreachable(registry);

            var failedMain = await _yarnCommandExecutor.InstallMainFileDependencies(workingDirectory, originalFileContent, ignoreDevDependencies, useDefaultRegistry);
            var failedWorkspaces = await _yarnCommandExecutor.InstallWorkspacesFilesDependencies(workingDirectory, workspacesFiles, ignoreDevDependencies, useDefaultRegistry);
            failedToInstall.Add(packageJsonFilePath, failedMain);
            failedToInstall.AddRange(failedWorkspaces);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the caller gets whatever failures were recorded
            // before the throw, possibly none.
            _logger.Error(ex.Message, ex);
        }
        finally
        {
            // Restoring sits in finally so that the emptied files are put back even after a
            // failure.
            RestoreFiles(packageJsonFilePath, originalFileContent, ResolveWorkspacePaths(workingDirectory, workspacesFiles));
        }

        return failedToInstall;
    }

    private void CleanDependencies(string workingDirectory, string packageJsonFilePath, string originalFileContent, IDictionary<string, string> workspacesFiles)
    {
        CleanPackageDependencies(packageJsonFilePath, originalFileContent);

        foreach (var (filePath, fileContent) in workspacesFiles)
        {
            // GetDirectoryName takes the parent of workingDirectory, so /repo/app with
            // app/package.json gives /repo/app/package.json. A null parent falls back to the bare
            // relative path.
            string path = Path.Combine(Path.GetDirectoryName(workingDirectory) ?? string.Empty, filePath);
            CleanPackageDependencies(path, fileContent);
        }
    }

    private static IDictionary<string, string> ResolveWorkspacePaths(string workingDirectory, IDictionary<string, string> workspacesFiles)
    {
        var resolved = new Dictionary<string, string>();
        foreach (var (filePath, fileContent) in workspacesFiles)
        {
            resolved[Path.Combine(Path.GetDirectoryName(workingDirectory) ?? string.Empty, filePath)] = fileContent;
        }

        return resolved;
    }

    private void RestoreFiles(string packageJsonFilePath, string originalFileContent, IDictionary<string, string> workspacesFiles)
    {
        // An empty original content is not written back.
        if (!string.IsNullOrEmpty(originalFileContent))
        {
            _fileSystem.WriteFile(packageJsonFilePath, originalFileContent);
        }

        foreach (var (filePath, fileContent) in workspacesFiles)
        {
            if (!string.IsNullOrEmpty(fileContent))
            {
                // Writes to filePath as given; the caller passes the paths resolved as in CleanDependencies.
                _fileSystem.WriteFile(filePath, fileContent);
            }
        }
    }

    private void CleanPackageDependencies(string packageJsonFilePath, string fileContent)
    {
        // Each pattern runs from the key to the first closing brace, so "dependencies": { "a":
        // "^1.0.0" } becomes "dependencies": {} and the rest of the file is left as it was.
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

    private bool RegistryIsUnreachable(string url)
    {
        RestRequest request = new RestRequest(url, Method.HEAD);
        try
        {
            // Any status other than 200 counts as unreachable. Only WebException is caught here,
            // so other exceptions reach the catch in ApplyFallbackSystem.
            return _restClient.Execute(request).StatusCode != HttpStatusCode.OK;
        }
        catch(WebException)
        {
            return true;
        }
    }
}
