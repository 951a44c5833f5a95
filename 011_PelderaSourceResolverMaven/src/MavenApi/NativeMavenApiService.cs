/*
 * Runs the native Maven resolver executable on a manifest, reads the JSON tree it writes to a
 * temporary file, and feeds each dependency into the shared dependency resolution service.
 * TryResolvePartialResults checks that the resolver exists, builds and runs the command, then
 * ReadResolvedDependencies deserializes the output. ConvertResolvedDependencies tags the service
 * and walks the tree through AggregateResolvedDependencies. Failed nodes become potential private
 * packages rather than dependencies, and their subtrees are skipped. The results build up in the
 * service, so they are collected from it only after the walk ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.Maven.CommandGenerator;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Newtonsoft.Json;
using DependencyResolutionResult = Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.DependencyResolutionResult;
using DependencyResolutionResultV2 = Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.DependencyResolutionResultV2;
using ResolvedDependency = Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.ResolvedDependency;

namespace Peldera.SourceResolver.Maven.MavenApi;

internal sealed class NativeMavenApiService : INativeMavenApiService
{
    private readonly IExtendedLogger _logger;

    private readonly IMavenCommandExecutor _mavenCommandExecutor;
    private readonly IMavenCommandGenerator _mavenCommandGenerator;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IScanArguments _scanArguments;
    private readonly IUserContext _userContext;
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public NativeMavenApiService(
        IMavenCommandExecutor mavenCommandExecutor,
        IMavenCommandGenerator mavenCommandGenerator,
        IScanArgumentsProvider scanArgumentsProvider,
        IUserContextProvider userContextProvider,
        IDependencyResolutionService dependencyResolutionService,
        IExtendedLogger logger,
        IOperatingSystemProvider operatingSystemProvider)
    {
        _mavenCommandExecutor = mavenCommandExecutor;
        _mavenCommandGenerator = mavenCommandGenerator;
        _dependencyResolutionService = dependencyResolutionService;
        // Scan arguments and user context are fetched once, here, and reused for every call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _userContext = userContextProvider.GetUserContext();
        _logger = logger;
        _operatingSystemProvider = operatingSystemProvider;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> TryResolvePartialResults(string baseDirectory, string manifestFileRelativePath,
        IScanMetadataCollectionScope mavenScope)
    {
        // This placeholder is returned only when the resolver is missing; the normal path returns
        // the service's results instead.
        var fileDependencies = new DependencyResolutionResultV2(null, null)
        {
            PackageManagerFile = manifestFileRelativePath,
            ResolvingModuleType = ResolvingModuleType.Maven,
            DependencyResolverStatus = DependencyResolverStatus.ResolutionFailure
        };

        var result = fileDependencies;

        // Without the resolver nothing runs, and the caller gets just this placeholder, marked
        // ResolverNotInstalled.
        if (!_mavenCommandExecutor.IsNativeMavenApiInstalled())
        {
            result.DependencyResolverStatus = DependencyResolverStatus.ResolverNotInstalled;
            return result.ToArray();
        }

        var localRepositoryFolder = MavenResolution.GetLocalRepository(baseDirectory, _logger, _operatingSystemProvider);
        var outputFilePath = _userContext.GetTempFilePath();
        // Deletes the temporary output file on disposal; it is disposed whether or not the
        // resolution succeeds.
        var disposableOutputFilePath = new Disposable(() =>
        {
            if (File.Exists(outputFilePath))
                File.Delete(outputFilePath);
        }, _logger);

        try
        {
            var args =
                _mavenCommandGenerator.BuildNativeApiArgs(manifestFileRelativePath, localRepositoryFolder.ToString(), outputFilePath);
            // The command runs in baseDirectory, to which the manifest path passed with -p is
            // relative.
            var commandResult = await _mavenCommandExecutor.InvokeCliService(baseDirectory, args);

            // A non-zero exit records a diagnostic and throws with the command's error text. The
            // finally block still cleans up, and the exception leaves this method.
            if (commandResult.ExitCode != 0)
            {
                mavenScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
                _logger.Debug($"Maven dependency resolution step has failed with exit code {commandResult.ExitCode}");
                throw new MavenApiException(
                    $"Could not resolve dependencies of project at {manifestFileRelativePath}: {commandResult.Error}");
            }

            var dependenciesTree = ReadResolvedDependencies(outputFilePath);

            // Nothing is returned from the conversion; its results live in the resolution service
            // and are collected below.
            ConvertResolvedDependencies(mavenScope,dependenciesTree, manifestFileRelativePath);
        }
        finally
        {
            // Disposed on both the success and failure paths.
            localRepositoryFolder.Dispose();
            disposableOutputFilePath.Dispose();
        }

        // ShouldUseNewTreeStructure selects which ending of the resolution produces the returned
        // results.
        return (_scanArguments.ShouldUseNewTreeStructure
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree()).ToArray();
    }

    private void ConvertResolvedDependencies(
        IScanMetadataCollectionScope diagnosticsScope,
        MavenDependenciesTree dependenciesTree,
        string manifestFile)
    {
        try
        {
            // The service is reset and tagged with this manifest and with Maven before any
            // dependency is added to it.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFile);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Maven);
            var hasFailedResolutions = AggregateResolvedDependencies(diagnosticsScope, dependenciesTree.HierarchicalDependencies);
            // One failed node anywhere in the tree is enough to mark the graph
            // IncompletePartialGraph instead of Completed.
            _dependencyResolutionService.SetDependencyResolverStatus(hasFailedResolutions
                ? DependencyResolverStatus.IncompletePartialGraph
                : DependencyResolverStatus.Completed);
        }
        catch (Exception e) when (e is not PrivateArtifactoryInaccessibleException)
        {
            _logger.Error("Failed to resolve maven dependencies due to an unexpected error", e);
            throw new MavenApiException("Failed to resolve maven dependencies due to an unexpected error", e);
        }

    }

    /// <summary>
    /// Recursive walk over one level of the tree: top-level nodes are direct, nested ones are not,
    /// and each added node is linked to its parent. It returns true if any node at this level or
    /// below had failures.
    /// </summary>
    private bool AggregateResolvedDependencies(
        IScanMetadataCollectionScope diagnosticsScope,
        IEnumerable<HierarchicalMavenDependencyNode> nodes,
        ResolvedDependency parent = null,
        List<ResolvedDependency> dependencies = null,
        bool isDirect = true)
    {
        dependencies ??= new List<ResolvedDependency>();
        var failedResolution = false;
        var failedResolutionDueToRepositoryError = false;
        foreach (var node in nodes)
        {
            // The flag is local to this level and stays set once any node here reports
            // RepositoryNotAccessible.
            failedResolutionDueToRepositoryError =
                failedResolutionDueToRepositoryError || IsRepositoryNotAvailableError(node);
            var isDevelopmentDependency = MavenResolution.IsDevelopmentScope(node.Scope);

            // A fresh Guid per node means the same coordinates reached through two branches become
            // two separate entries.
            var resolvedDependency = ResolvedDependencyCreatorV2.CreateMaven(Guid.NewGuid(), node.GroupId,
                node.ArtifactId, node.Version,
                isDirect, isDevelopmentDependency);

            // A null or empty Failures list counts as success; a failed node is recorded, logged
            // and skipped along with its children.
            if (node.Failures?.Count > 0)
            {
                AddPotentialPrivatePackage(isDevelopmentDependency, resolvedDependency.Id);
                _logger.Warning($"Skipping the node {node} due to errors: {string.Join(',', node.Failures.Select(f => $"[{f.Reason}:{f.Details}]"))}");
                failedResolution = true;
                continue;
            }

            _dependencyResolutionService.AddDependency(resolvedDependency);
            // Top-level nodes have a null parent and so stay roots; a parent that isn't a
            // ResolvedDependencyV2 gets no child link.
            if (parent is ResolvedDependencyV2 parentDependencyV2)
                _dependencyResolutionService.AddChildDependency(parentDependencyV2, resolvedDependency);

            if (node.NestedDependencies != null)
            {
                // Children are walked as non-direct, with this node as their parent.
                var childrenHasErrors =
                    AggregateResolvedDependencies(diagnosticsScope, node.NestedDependencies, resolvedDependency, dependencies, false);
                failedResolution |= childrenHasErrors;
            }
        }
        // Runs after every level, nested ones too, and reads what the service has gathered so far.
        // Example: if both direct dependencies fail with RepositoryNotAccessible, nothing was
        // added, the result is empty, and the exception below is raised.
        var result = _dependencyResolutionService?.EndDependencyResolution().GetDependencies().ToList() ?? dependencies;
        if (result.None() && failedResolutionDueToRepositoryError)
        {
            diagnosticsScope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");
            throw new PrivateArtifactoryInaccessibleException("Repository is not available for any dependency",
                ResolvingModuleType.Maven, "");
        }

        return failedResolution;
    }

    /// <summary>
    /// The development flag decides whether the package goes in as the second list argument or the
    /// first.
    /// </summary>
    private void AddPotentialPrivatePackage(bool isDev, Package package)
    {
        if (isDev)
            _dependencyResolutionService.AddPotentialPrivatePackage(null, new List<Package>{package});
        else
            _dependencyResolutionService.AddPotentialPrivatePackage(new List<Package>{package}, null);
    }

    /// <summary>
    /// True when any failure carries the RepositoryNotAccessible code; a null Failures list gives
    /// false.
    /// </summary>
    private static bool IsRepositoryNotAvailableError(MavenDependencyNode node) =>
        node.Failures?.FirstOrDefault(f => f.Code == ResolutionFailureCode.RepositoryNotAccessible) != null;

    /// <summary>
    /// Any read or parse error, such as a missing file or malformed JSON, is rethrown as
    /// MavenApiException naming the path.
    /// </summary>
    private MavenDependenciesTree ReadResolvedDependencies(string outputFilePath)
    {
        MavenDependenciesTree nodes;

        try
        {
            var rawOutput = File.ReadAllText(outputFilePath);
            // The whole raw output is logged at debug level before parsing.
            _logger.Debug("Response data from maven resolver library: " + rawOutput);
            nodes = JsonConvert.DeserializeObject<MavenDependenciesTree>(rawOutput);
        }
        catch (Exception e)
        {
            throw new MavenApiException($"Could not read the resolved dependencies from {outputFilePath}: {e}", e);
        }

        return nodes;
    }
}
