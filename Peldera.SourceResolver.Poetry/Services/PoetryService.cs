/*
 * Orchestrates one Poetry project. It confirms that Poetry is available, installs dependencies
 * when no lock file was provided, generates the annotated tree rows, and hands them to the shared
 * text-tree resolver together with the caller's resolution service.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.Poetry.Models;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Poetry.Services;

public sealed class PoetryService : IPoetryService
{
    private readonly IPoetryDependencyTreeGeneratorService _poetryDependencyTreeGenerator;
    private readonly IPoetryCommandExecutorService _poetryCommandExecutor;
    private readonly IScanArguments _scanArguments;
    private readonly IFileSystem _fileSystem;

    public PoetryService(
        IPoetryDependencyTreeGeneratorService poetryDependencyTreeGenerator,
        IPoetryCommandExecutorService poetryCommandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem)
    {
        _poetryDependencyTreeGenerator = poetryDependencyTreeGenerator;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _poetryCommandExecutor = poetryCommandExecutor;
        _fileSystem = fileSystem;
    }

    public async Task ResolveDependencyTree(
        PoetryResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath,
        IDependencyResolutionService dependencyResolutionService,
        ExecutionEnvironment executionEnvironment)
    {
        // Checked first, so a missing tool fails with PrerequisiteException before any install or
        // listing runs.
        var packageManagerInstalled = await _poetryCommandExecutor.IsPoetryInstalled(executionEnvironment);
        if (!packageManagerInstalled)
        {
            throw new PrerequisiteException("Poetry is not available", ResolvingModuleType.PoetryFile);
        }

        // The project folder is the manifest's directory under the base: base "/repo" with
        // "app/pyproject.toml" gives "/repo/app", while a bare file name gives the base itself.
        var workingDirectory = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(relativeFilePath)
            ?? string.Empty);

        // Install runs only when there is no lock file; when one is present, the listings run
        // against the environment as it already is.
        if (resolveOptions.LockFile == null)
        {
            var additionalParameters = string.Empty;
            // When the dictionary lacks a Poetry entry, TryGetValue sets the value to null, and
            // when the dictionary itself is null the empty string stays; either way the bare
            // install command is used.
            _scanArguments.AdditionalScanArguments?.TryGetValue(DependencyType.Poetry, out additionalParameters);

            await _poetryCommandExecutor.InstallDependencies(workingDirectory, additionalParameters, executionEnvironment);
        }

        var rawPoetryTextTree =
            await _poetryDependencyTreeGenerator.GenerateDependencyTree(workingDirectory, executionEnvironment);

        // Results are delivered through dependencyResolutionService; this method returns nothing
        // itself.
        TextTreeDependencyResolver<PoetryTextTreeRow>
            .ResolveTreeDependencies(rawPoetryTextTree, dependencyResolutionService);
    }
}
