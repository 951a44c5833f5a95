/*
 * Produces the text of a Go module dependency graph for a manifest, either directly or through a
 * fallback that rewrites the manifest. The direct path checks that Go is available, runs go mod
 * download when no lock file was supplied, then runs go mod graph and throws if it fails. The
 * fallback path reads the manifest, lets the fallback service strip and reinstall its
 * requirements, and runs go mod graph without throwing. It then writes the original text back in a
 * finally block. Both paths reduce the raw graph so each module name keeps only its highest
 * version, and emit it as "parent child" lines.
 */
using System.IO.Abstractions;
using System.Text;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.GoModules.CommandExecutor;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using NuGet.Versioning;

namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public sealed class GraphGeneratorService(
    IGoModulesCommandExecutor goModulesCommandExecutor,
    IGoModulesFallbackService goModulesFallbackService,
    IFileSystem fileSystem,
    IExtendedLogger logger,
    ICancellationTokenProvider cancellationTokenProvider) : IGraphGeneratorService
{
    private readonly IGoModulesCommandExecutor _commandExecutor = goModulesCommandExecutor;
    private readonly IGoModulesFallbackService _fallbackService = goModulesFallbackService;
    private readonly IExtendedLogger _logger = logger;
    private readonly IFileSystem _fileSystem = fileSystem;
    private readonly CancellationTokenContext _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();

    public Task<GraphGenerationResult> GenerateDependenciesGraph(string baseDirectory, string relativeFilePath,
        GoModulesResolveOptions resolveOptions)
    {
        return GenerateGraph(baseDirectory, relativeFilePath, resolveOptions);
    }

    public Task<GraphGenerationResult> GenerateDependenciesGraphFallback(string baseDirectory, string relativeFilePath)
    {
        return GenerateGraphFallback(baseDirectory, relativeFilePath);
    }

    private async Task<GraphGenerationResult> GenerateGraph(string baseDirectory, string relativeFilePath, GoModulesResolveOptions resolveOptions)
    {
        if (!await _commandExecutor.IsGoModulesInstalled())
            throw new PrerequisiteException("Go Modules is not available", ResolvingModuleType.GoModules,
                DependencyResolverStatus.MissingRequirements);
        // Joins the base directory with the manifest's own directory. A manifest at the root gives
        // an empty directory part, so the base directory itself is used.
        var workingDirectory = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(relativeFilePath) ?? string.Empty);
        if (resolveOptions.LockFile == null)
        {
            await _commandExecutor.GenerateGoSum(workingDirectory);
        }

        // Because throwOnError is true, a non-zero exit throws here, so any result that reaches
        // the next line has exit code 0.
        var result = await _commandExecutor.GenerateGraph(workingDirectory, true);
        var dependencyGraph = BuildDependencyGraph(result);
        return new GraphGenerationResult { Output = dependencyGraph, ExitCode = result.ExitCode, ErrorMessage = result.Error };
    }

    private async Task<GraphGenerationResult> GenerateGraphFallback(string baseDirectory, string relativeFilePath)
    {
        var workingDirectory = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(relativeFilePath) ?? "");
        var manifestFileFullPath = _fileSystem.Path.Combine(workingDirectory, _fileSystem.Path.GetFileName(relativeFilePath) ?? "");
        var originalFileContent =
            await _fileSystem.ReadFileAsync(manifestFileFullPath, _logger, _cancellationToken.ScanCombinedCancellationToken);
        string dependencyGraph;
        CommandResult? graphGenerationResult;
        try
        {
            // The fallback service overwrites the manifest on disk. The finally block restores it
            // even when the install or graph steps throw.
            await _fallbackService.ApplyFallbackSystem(manifestFileFullPath, originalFileContent);
            // No exception is raised for a failed run here; the failure is reported through
            // ExitCode and ErrorMessage.
            graphGenerationResult = await _commandExecutor.GenerateGraph(workingDirectory);
            dependencyGraph = BuildDependencyGraph(graphGenerationResult);
        }
        finally
        {
            RestoreFiles(manifestFileFullPath, originalFileContent);
        }

        return new GraphGenerationResult
            { IsFallback = true, Output = dependencyGraph, ExitCode = graphGenerationResult?.ExitCode ?? 0, ErrorMessage = graphGenerationResult?.Error};
    }

    private void RestoreFiles(string filePath, string originalFileContent)
    {
        // Empty original text is not written back.
        if (!string.IsNullOrEmpty(originalFileContent))
        {
            _fileSystem.WriteFile(filePath, originalFileContent);
        }
    }

    private string BuildDependencyGraph(CommandResult graphCommandResult)
    {
        var splittedOutput = graphCommandResult.Output
            .Split(new[] { "\r\n", "\n", Environment.NewLine },
                StringSplitOptions.RemoveEmptyEntries)
            .Select(a => SplitValue(a, " "));

        Dictionary<string, GoModule> modules = [];
        foreach (var (moduleValue, childValue) in splittedOutput)
        {
            if (moduleValue.IsNullOrEmpty()) continue;
            
            var (moduleName, moduleVersion) = SplitValue(moduleValue, "@");
            var (childName, childVersion) = SplitValue(childValue, "@");

            var goModule = GetGoModule(modules, moduleName, moduleVersion);
            // A null module means its version lost to one already recorded or did not parse, so
            // the whole line is dropped. A null child drops only that edge.
            if (goModule == null) continue;
            
            var child = GetGoModule(modules, childName, childVersion);
            if (child != null)
            {
                goModule.AddChild(child);
            }
        }

        return BuildOutputString(modules);
    }

    private static (string First, string Second) SplitValue(string value, string separator)
    {
        var splitted = value.Split(separator, StringSplitOptions.None);
        // A value that does not split into exactly two parts yields its first part and an empty
        // second, so a module without "@" becomes a name with no version.
        return splitted.Length != 2 ? (splitted[0], string.Empty) : (splitted[0], splitted[1]);
    }

    private GoModule? GetGoModule(IDictionary<string, GoModule> modules, string name, string version)
    {
        // Modules are keyed by name alone, so the graph holds one node per module path.
        if (!modules.TryGetValue(name, out var goModule))
        {
            goModule = new GoModule(name, version);
            modules.Add(name, goModule);
            return goModule;
        }

        // A mention without a version reuses the recorded node, whatever its version.
        if (version.IsNullOrEmpty())
        {
            return goModule;
        }

        if (!SemanticVersion.TryParse(version.TrimStart('v'), out var parsedVersion))
        {
            _logger.Warning($"Error parsing go module version. Module: {name}, Version: {version}");
            return null;
        }
        
        return parsedVersion.CompareTo(goModule.SemanticVersion) switch
        {
            > 0 => goModule.UpdateVersion(version),
            0 => goModule,
            _ => null
        };
    }

    private static string BuildOutputString(IReadOnlyDictionary<string, GoModule> modules)
    {
        var output = new StringBuilder();
        // Modules with no children add no lines. The final Trim removes the last newline.
        foreach (var module in modules.Values)
        {
            foreach (var child in module.Children)
            {
                output.AppendLine($"{module.GetIdentification()} {child.GetIdentification()}");
            }
        }
            
        return output.ToString().Trim();
    }
}
