/*
 * Drives npm operations through an INpmCommandExecutor supplied by the caller, passing a fixed
 * alternative executable name in place of npm, and checks registry reachability over HTTP.
 * IsInstalled asks the executor about node first and only then about npm. That npm check is what
 * makes the executor select its Npm6 or Npm7 command provider for the later calls. This service
 * refuses to install dependencies.
 */
using System;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Npm.Models;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services;

public sealed class NpmPartialResultFallbackService : INpmService
{
    private readonly IRestClient _restClient;
    /// <summary>
    /// Passed as npmPath on every executor call, so each command line starts with this name instead
    /// of npm.
    /// </summary>
    private string NpmPath => "cx-npm-cli";

    public NpmPartialResultFallbackService(IRestClient restClient)
    {
        _restClient = restClient;
    }

    public async Task<bool> IsInstalled(INpmCommandExecutor npmCommandExecutor)
    {
        var result = await npmCommandExecutor.IsNodeInstalled();
        if (result)
        {
            // Skipped when node is missing, so the executor's provider is then never switched.
            result = await npmCommandExecutor.IsNpmInstalled(NpmPath);
        }

        return result;
    }

    public async Task<Models.PackageVersion> NpmVersion(INpmCommandExecutor npmCommandExecutor) => await npmCommandExecutor.NpmVersion(NpmPath);

    public async Task GeneratePackageLockFile(INpmCommandExecutor npmCommandExecutor, string dirPath, string? configFilePath = null)
    {
        await npmCommandExecutor.GeneratePackageLockFile(NpmPath, dirPath, configFilePath);
    }

    public async Task<NpmListResult> GenerateDependencyTree(INpmCommandExecutor npmCommandExecutor, string dirPath,
                                                            bool hasWorkspaces, bool isWorkspace, bool isPackageLockNotAllowed) =>
        await npmCommandExecutor.GenerateDependencyTree(NpmPath, dirPath, hasWorkspaces, isWorkspace, isPackageLockNotAllowed);

    /// <summary>
    /// Always throws NotImplementedException, so callers must not ask this service to install.
    /// </summary>
    public Task RunInstallCommand(INpmCommandExecutor npmCommandExecutor, string dirPath, string? configFilePath = null) =>
        throw new NotImplementedException("NpmPartialResultFallbackService should not install dependencies");

    public async Task<bool> IsSignaturesVerified(INpmCommandExecutor npmCommandExecutor, string dirPath) =>
        await npmCommandExecutor.IsSignaturesVerified(NpmPath, dirPath);

    public async Task<bool> IsRegistryUnreachable(string registry)
    {
        // A null or empty registry returns false without any request; otherwise a HEAD request
        // decides.
        var result = !string.IsNullOrEmpty(registry);
        if (result)
        {
            result = await _restClient.UrlIsUnreachable(registry, Method.HEAD);
        }

        return result;
    }
}
