/*
 * Resolves a Maven project's dependencies by running the external maven-resolver CLI and loading
 * its JSON output into an IDependencyResolutionService. TryResolvePartialResults checks the CLI is
 * installed, prepares a local repository folder and an output file in the base directory, and runs
 * the command. It then deserializes the file into a MavenDependenciesTree and walks its hierarchy
 * recursively. Top-level nodes with failures are skipped and reported as potential private
 * packages, which makes the status ResolvedPartialResults instead of Success. Every exception in
 * the run-and-parse block surfaces as MavenApiException.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.Maven.CommandGenerator;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Maven.MavenApi;

internal sealed class NativeMavenApiService : INativeMavenApiService
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IUserContext _userContext;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IMavenCommandGenerator _mavenCommandGenerator;
    private readonly IMavenCommandExecutor _mavenCommandExecutor;

    public NativeMavenApiService(IOperatingSystemProvider operatingSystemProvider,
        IMavenCommandGenerator mavenCommandGenerator,
        IMavenCommandExecutor mavenCommandExecutor,
        IUserContextProvider userContextProvider,
        IFileSystem fileSystem,
        IExtendedLogger logger)
    {
        _userContext = userContextProvider.GetUserContext();
        _operatingSystemProvider = operatingSystemProvider;
        _mavenCommandGenerator = mavenCommandGenerator;
        _mavenCommandExecutor = mavenCommandExecutor;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task TryResolvePartialResults(IDependencyResolutionService dependencyResolutionService,
        string baseDirectory, string manifestRelativePath, bool ignorePrivateRepos = false,
        ResolvingModuleType resolvingModuleType = ResolvingModuleType.SourceCode)
    {
        var isInstalled = await _mavenCommandExecutor.IsNativeMavenApiInstalled();
        // A missing resolver CLI is reported as a status, not an error: nothing is thrown and no
        // dependencies are added.
        if (!isInstalled)
        {
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NativeSourceResolverNotInstalled);
            return;
        }

        // Declared before the output-file guard, so at exit the output file is deleted first and
        // this folder disposed after it. Its ToString value becomes the l= argument.
        using var localRepositoryFolder = MavenResolution.GetLocalRepository(baseDirectory, _logger, _fileSystem,
            _operatingSystemProvider);
        var outputFile = _fileSystem.Path.Combine(baseDirectory, _userContext.GetRandomFileName());
        // Deletes the output file when the method exits, whether it succeeds or throws.
        using var disposableOutputFile = new Disposable(() => _fileSystem.DeleteFile(outputFile, _logger), _logger);
        try
        {
            var args = _mavenCommandGenerator.BuildResolveDependenciesNativeApiArgs(manifestRelativePath,
                localRepositoryFolder.ToString(), outputFile, ignorePrivateRepos);
            var result = await _mavenCommandExecutor.InvokeCliService(baseDirectory, args);
            // A non-zero exit code ends the run, with the CLI's error text in the exception
            // message.
            if (result.ExitCode != 0)
            {
                _logger.Debug($"Maven dependency resolution step has failed with exit code {result.ExitCode}");
                throw new MavenApiException(
                    $"Could not resolve dependencies of project at {manifestRelativePath}: {result.Error}");
            }

            var tree = ReadResolvedDependencies(outputFile);
            // One or more skipped top-level nodes make the status ResolvedPartialResults;
            // otherwise it is Success, even for an empty tree.
            var partialResultStatus =
                AggregateResolvedDependencies(dependencyResolutionService, tree.HierarchicalDependencies, resolvingModuleType) ? DependencyResolverStatus.ResolvedPartialResults : DependencyResolverStatus.Success;
            dependencyResolutionService.SetDependencyResolverStatus(partialResultStatus);
        }
        catch (MavenApiException)
        {
            // Rethrown unchanged so the broader catch below does not wrap it a second time; this
            // includes the exception from ReadResolvedDependencies.
            throw;
        }
        catch (Exception ex)
        {
            // Anything else is wrapped with the original kept as the inner exception. One case is
            // a file that deserializes to null and then fails on tree.HierarchicalDependencies.
            throw new MavenApiException("Failed to resolve maven dependencies due to an unexpected error", ex);
        }
    }

    /// <summary>
    /// Depth-first walk that adds each node and links it to its parent. Nested calls always pass a
    /// parent, so only top-level nodes can be skipped. The result is true only when some top-level
    /// node had failures; nested nodes with failures are still added.
    /// </summary>
    private bool AggregateResolvedDependencies(IDependencyResolutionService dependencyResolutionService,
        IEnumerable<HierarchicalMavenDependencyNode> nodes, ResolvingModuleType resolvingModuleType,
        ResolvedDependency parent = null, List<ResolvedDependency> dependencies = null, bool isDirect = true)
    {
        dependencies ??= new List<ResolvedDependency>();
        var foundPartialResults = false;
        var isRepositoryNotAvailableErrorFound = false;
        foreach (var node in nodes)
        {
            isRepositoryNotAvailableErrorFound = isRepositoryNotAvailableErrorFound || IsRepositoryNotAvailableError(node);
            // Development status is inherited: once an ancestor is development, every descendant
            // is too, whatever its own scope.
            var isDev = parent?.IsDevelopment == true || MavenResolution.IsDevelopmentScope(node.Scope);
            // Each node gets a fresh Guid, so the same coordinates under two parents become two
            // distinct dependencies.
            var resolvedDependency = ResolvedDependencyCreatorV2.CreateMaven(Guid.NewGuid(), node.GroupId,
                node.ArtifactId, node.Version, isDirect, isDev, resolvingModuleType: resolvingModuleType);
            // A null Failures list never compares greater than zero, so only a non-empty list
            // causes the skip. A skipped node's children are never visited.
            if (parent == null && node.Failures?.Count > 0)
            {
                AddPotentialPrivatePackage(dependencyResolutionService, isDev, resolvedDependency.Id);
                _logger.Warning(
                    $"Skipping the node {node} due to errors: {string.Join(',', node.Failures.Select(f => $"[{f.Reason}:{f.Details}]"))}");
                foundPartialResults = true;
                continue;
            }

            dependencyResolutionService.AddDependency(resolvedDependency);
            if (parent is ResolvedDependencyV2 parentDependency)
            {
                dependencyResolutionService.AddChildDependency(parentDependency, resolvedDependency);
            }

            if (node.NestedDependencies != null)
            {
                // isDirect is false from here down, so only top-level nodes count as direct.
                var foundPartialResultsInRecursion =
                    AggregateResolvedDependencies(dependencyResolutionService, node.NestedDependencies, resolvingModuleType,
                        resolvedDependency, dependencies, false);
                foundPartialResults = foundPartialResults || foundPartialResultsInRecursion;
            }
        }

        return foundPartialResults;
    }

    private void AddPotentialPrivatePackage(IDependencyResolutionService dependencyResolutionService, bool isDev, Package package)
    {
        // Development packages go into the second argument and others into the first, with the
        // unused slot passed as null.
        if (isDev)
        {
            dependencyResolutionService.AddPotentialPrivatePackage(null, new List<Package> { package });
        }
        else
        {
            dependencyResolutionService.AddPotentialPrivatePackage(new List<Package> { package }, null);
        }
    }

    private static bool IsRepositoryNotAvailableError(MavenDependencyNode node)
    {
        return node.Failures?.FirstOrDefault(f => f.Code == ResolutionFailureCode.RepositoryNotAccessible) != null;
    }

    private MavenDependenciesTree ReadResolvedDependencies(string filePath)
    {
        try
        {
            // The whole file content is logged at debug level before deserializing; a missing file
            // or invalid JSON surfaces as MavenApiException.
            var fileContents = _fileSystem.ReadFile(filePath, _logger);
            _logger.Debug($"Response data from maven resolver library: {fileContents}");
            return JsonConvert.DeserializeObject<MavenDependenciesTree>(fileContents);
        }
        catch (Exception ex)
        {
            throw new MavenApiException($"Could not read the resolved dependencies from {filePath}: {ex}", ex);
        }
    }
}
