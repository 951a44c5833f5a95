/*
 * Produces the Go module dependency graph for one go.mod as text, one "parent child" pair per
 * line, in two modes. The normal mode checks that the go tool runs and downloads modules when no
 * lock file is given. It then runs "go list -m all" and "go mod graph" and maps each graph edge
 * onto the versions the list reports. The fallback mode reads the manifest, lets the fallback
 * service strip and re-add its requirements, runs the same two commands, and writes the original
 * content back in a finally block. Both modes run inside a named tracing span and a nested
 * scan-metadata scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

namespace Peldera.SourceResolver.GoModules.GraphGenerator
{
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
            _fallbackService = goModulesFallbackService;
            _commandExecutor = goModulesCommandExecutor;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public Task<GraphGenerationResult> GenerateDependenciesGraph(
            IScanMetadataCollectionScope scope,
            string baseDirectory,
            string relativeFilePath,
            GoModulesResolveOptions resolveOptions)
        {
            return _logger.CaptureSpanAsync("GoModulesGenerateDependenciesGraph", () =>
                GenerateGraph(scope, baseDirectory, relativeFilePath, resolveOptions), "CustomSpan");
        }

        public Task<GraphGenerationResult> GenerateDependenciesGraphFallback(
            IScanMetadataCollectionScope scope,
            string baseDirectory,
            string relativeFilePath)
        {
            return _logger.CaptureSpanAsync(
                actionName: "GoModulesGenerateDependenciesGraphFallback",
                executedAction: () => GenerateGraphFallback(scope, baseDirectory, relativeFilePath),
                "CustomSpan");
        }

        private async Task<GraphGenerationResult> GenerateGraph(
            IScanMetadataCollectionScope scope,
            string baseDirectory,
            string relativeFilePath,
            GoModulesResolveOptions resolveOptions)
        {
            // Disposed when the method exits, so the nested scope also closes when one of the
            // exceptions below is thrown.
            using var internalScope = scope.StartNewScope("GoModulesDependencyResolver");

            if (!await _commandExecutor.IsGoModulesInstalled())
            {
                throw new PrerequisiteException(
                    "Go Modules is not available",
                    ResolvingModuleType.GoModules,
                    DependencyResolverStatus.GoModulesNotInstalled);
            }

            // The command directory is the manifest's folder under the base directory; a relative
            // path with no folder part resolves to the base directory itself.
            var workingDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? "");

            // With no lock file supplied, modules are downloaded first; a failed download only
            // logs a warning.
            if (resolveOptions.LockFile == null)
            {
                await _commandExecutor.GenerateGoSum(workingDirectory);
            }

            var installedDepedencies = await _commandExecutor.GetInstalledDependencies(workingDirectory);
            var commandResult = await _commandExecutor.GenerateGraph(workingDirectory);

            // The graph is built before the exit code is checked; a non-zero exit then discards it
            // by throwing.
            var graphDependencies = BuildDependencyGraph(installedDepedencies, commandResult);

            if (commandResult?.ExitCode != 0)
            {
                throw new DependencyResolutionException("Go modules Graph generator fail to execute");
            }

            // Duplicate pairs are removed, and a null graph, returned when the module list is
            // empty, becomes empty output.
            var graphDependenciesModel = graphDependencies != null
                ? string.Join("\n", graphDependencies.Distinct().Select(d => $"{d.Item1} {d.Item2}"))
                : string.Empty;

            return new GraphGenerationResult
            {
                Output = graphDependenciesModel, ExitCode = commandResult.ExitCode, ErrorMessage = commandResult.Error
            };
        }
        
        private async Task<GraphGenerationResult> GenerateGraphFallback(
            IScanMetadataCollectionScope scope,
            string baseDirectory,
            string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope("GoModulesDependencyResolver");

            var workingDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? "");
            var manifestFileFullPath = Path.Combine(workingDirectory, Path.GetFileName(relativeFilePath) ?? "");
            var originalFileContent = await _fileSystem.ReadFileAsync(manifestFileFullPath);

            List<(string, string)> graphDependencies;
            CommandResult commandResult;
            try
            {
                // Rewrites go.mod on disk; the finally block puts the original text back whether
                // the installs and commands succeed or throw.
                await _fallbackService.ApplyFallbackSystem(manifestFileFullPath, originalFileContent);

                var installedDepedencies = await _commandExecutor.GetInstalledDependencies(workingDirectory);
                commandResult = await _commandExecutor.GenerateGraph(workingDirectory);
                 
                graphDependencies = BuildDependencyGraph(installedDepedencies, commandResult);
            }
            finally
            {
                RestoreFiles(manifestFileFullPath, originalFileContent);
            }

            var graphDependenciesModel = graphDependencies != null
                ? string.Join("\n", graphDependencies.Distinct().Select(d => $"{d.Item1} {d.Item2}"))
                : string.Empty;

            // Unlike the normal mode, the exit code is not checked here; it is passed back as is,
            // or as 0 when no result came back.
            return new GraphGenerationResult
            {
                IsFallback = true,
                Output = graphDependenciesModel,
                ExitCode = commandResult?.ExitCode ?? 0,
                ErrorMessage = commandResult?.Error
            };
        }

        private void RestoreFiles(string filePath, string originalFileContent)
        {
            // An empty original is not written back, so in that case the rewritten file stays in
            // place.
            if (string.IsNullOrEmpty(originalFileContent)) return;
            
            _fileSystem.WriteFile(filePath, originalFileContent);
        }

        private static List<(string, string)> BuildDependencyGraph(
            CommandResult modulesCommandResult,
            CommandResult graphCommandResult
        )
        {
            var resolvedDependenciesGraph = new List<(string, string)>();

            // An empty or missing module list returns null rather than an empty list; both callers
            // turn that into empty output.
            if (string.IsNullOrEmpty(modulesCommandResult?.Output))
            {
                return null;
            }
            var modules = modulesCommandResult.Output.Split("\n").ToList().Select(a => SplitModule(a));
            var dependencies = graphCommandResult.Output.Split("\n").ToList().Select(a => SplitDependency(a));

            foreach (var graphDependency in dependencies)
            {
                // Edges whose parent is a module version other than the listed one are dropped
                // here.
                var dependencyNames =  modules.FirstOrDefault(a => graphDependency.Item1.Equals(graphDependency.Item1.Contains('@') ? a.Item1 + "@"  + a.Item2 : a.Item1));
                if (dependencyNames.Item1 is null)
                {
                    continue;
                }
                var replacement = modules.FirstOrDefault(a => graphDependency.Item1.StartsWith(graphDependency.Item1.Contains('@') ? a.Item1 + "@" : a.Item1));
                var repleacementCorrected = modules.FirstOrDefault(a => graphDependency.Item2.StartsWith(graphDependency.Item2.Contains('@') ? a.Item1 + "@" : a.Item1));
                resolvedDependenciesGraph.Add((string.IsNullOrEmpty(replacement.Item2) ? replacement.Item1 : $"{replacement.Item1}@{replacement.Item2}", string.IsNullOrEmpty(repleacementCorrected.Item2) ? repleacementCorrected.Item1 : $"{repleacementCorrected.Item1}@{repleacementCorrected.Item2}"));
            }
            return resolvedDependenciesGraph;
        }

        private static (string, string) SplitModule(string moduleName)
        {
            var splitResult = moduleName.Split(" ");
            // Lines with more than two fields keep only the first two; a bare path, as for the
            // main module, gets an empty version.
            return splitResult.Length >= 2 ? (splitResult[0], splitResult[1]) : (splitResult[0], string.Empty);
        }

        private static (string, string) SplitDependency(string dependencyName)
        {
            var splitResult = dependencyName.Split(" ");
            // Only lines with exactly two fields yield a child; anything else, including a blank
            // line, gets an empty second part.
            return splitResult.Length == 2 ? (splitResult[0], splitResult[1]) : (splitResult[0], string.Empty);
        }
    }
}
