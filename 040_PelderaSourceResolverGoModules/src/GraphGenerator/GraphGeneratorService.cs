/*
 * Produces the text of "go mod graph" for one manifest, by a direct route or by a fallback route,
 * each wrapped in a named logger span. The direct route fails with a prerequisite exception when
 * Go is missing. When no lock file is given, it downloads modules first, and it throws if the
 * graph command exits non-zero. The fallback route reads the manifest and lets the fallback
 * service strip and reinstall its requirements. It then runs the graph and always writes the
 * original manifest back. It does not check the exit code; it returns the result marked as
 * fallback.
 */
using System.Threading.Tasks;
using Autofac.Core;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.GoModules.CommandExecutor;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Path = System.IO.Path;

namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public sealed class GraphGeneratorService : IGraphGeneratorService
{
    private readonly IGoModulesCommandExecutor _commandExecutor;
    private readonly IGoModulesFallbackService _fallbackService;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public GraphGeneratorService(
        IGoModulesCommandExecutor goModulesCommandExecutor,
        IGoModulesFallbackService goModulesFallbackService,
        IFileSystem fileSystem,
        IExtendedLogger logger)
    {
        this._fallbackService = goModulesFallbackService;
        this._commandExecutor = goModulesCommandExecutor;
        this._fileSystem = fileSystem;
        this._logger = logger;
    }

    public Task<GraphGenerationResult> GenerateDependenciesGraph(IScanMetadataCollectionScope scope,
        string baseDirectory, string relativeFilePath, GoModulesResolveOptions resolveOptions)
    {
        return _logger.CaptureSpanAsync("GoModulesGenerateDependenciesGraph",
            () => GenerateGraph(scope, baseDirectory, relativeFilePath, resolveOptions));
    }

    public Task<GraphGenerationResult> GenerateDependenciesGraphFallback(IScanMetadataCollectionScope scope,
        string baseDirectory, string relativeFilePath)
    {
        return _logger.CaptureSpanAsync("GoModulesGenerateDependenciesGraphFallback",
            () => GenerateGraphFallback(scope, baseDirectory, relativeFilePath));
    }

    private async Task<GraphGenerationResult> GenerateGraph(IScanMetadataCollectionScope scope,
        string baseDirectory, string relativeFilePath, GoModulesResolveOptions resolveOptions)
    {
        using var internalScope = scope.StartNewScope(nameof(GoModulesDependencyResolver));

        var isGoModulesInstalled = await _commandExecutor.IsGoModulesInstalled();

        if (!isGoModulesInstalled)
        {
            throw new PrerequisiteException("Go Modules is not available", ResolvingModuleType.GoModules,
                DependencyResolverStatus.PrerequisitesNotFound);
        }

        // Joins the base with the manifest's folder: base "/repo" and "svc/go.mod" give
        // "/repo/svc"; a bare "go.mod" gives "/repo" itself.
        var workingDirectory = Path.Combine(baseDirectory, System.IO.Path.GetDirectoryName(relativeFilePath) ?? string.Empty);

        // With no lock file, modules are downloaded first so the graph command has them locally.
        if (resolveOptions.LockFile == null)
        {
            await _commandExecutor.GenerateGoSum(workingDirectory);
        }

        var result = await _commandExecutor.GenerateGraph(workingDirectory);

        // A null result also counts as failure, because null compared with 0 is not equal.
        if (result?.ExitCode != 0)
        {
            throw new DependencyResolutionException("Go modules Graph generator fail to execute");
        }

        // IsFallback stays false, which marks this as the direct route.
        return new GraphGenerationResult
        {
            Output = result.Output,
            ExitCode = result.ExitCode,
            ErrorMessage = result.Error
        };
    }

    private async Task<GraphGenerationResult> GenerateGraphFallback(IScanMetadataCollectionScope scope,
        string baseDirectory, string relativeFilePath)
    {
        using var internalScope = scope.StartNewScope(nameof(GoModulesDependencyResolver));

        var workingDirectory = Path.Combine(baseDirectory, System.IO.Path.GetDirectoryName(relativeFilePath) ?? "");
        // Rebuilds the full manifest path from the working directory and file name, which is the
        // same as base joined with the relative path.
        var manifestFileFullPath =
            Path.Combine(workingDirectory, System.IO.Path.GetFileName(relativeFilePath) ?? "");

        // The original text is read before any change, because both the fallback service and the
        // restore step rely on it.
        var originalFileContent = await _fileSystem.ReadFileAsync(manifestFileFullPath);

        CommandResult? result;

        try
        {
            await _fallbackService.ApplyFallbackSystem(manifestFileFullPath, originalFileContent);

            result = await _commandExecutor.GenerateGraph(workingDirectory);
        }
        finally
        {
            // Restores the manifest even when an install or the graph command throws, so the
            // user's go.mod is never left stripped.
            RestoreFiles(manifestFileFullPath, originalFileContent);
        }

        return new GraphGenerationResult
        {
            IsFallback = true,
            Output = result?.Output,
            ExitCode = result?.ExitCode ?? 0,
            ErrorMessage = result?.Error
        };
    }

    private void RestoreFiles(string filePath, string originalFileContent)
    {
        // Empty original content is not written back; stripping empty content leaves it empty
        // anyway.
        if (!string.IsNullOrEmpty(originalFileContent))
        {
            _fileSystem.WriteFile(filePath, originalFileContent);
        }
    }
}
