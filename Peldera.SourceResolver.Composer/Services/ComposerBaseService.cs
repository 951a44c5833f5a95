/*
 * Resolves a Composer project's dependencies by running Composer's show commands in the project
 * folder and passing the parsed packages to a dependency provider that fills a resolution service.
 * ResolveDependencies first runs the three show commands on the project as it stands. Only when
 * that gives no tree packages, or throws, does it call the subclass's InstallDependencies and run
 * the show commands again. Subclasses supply the executable through ComposerPath and supply the
 * install step. The command executor, JSON parser, file system and logger come in through the
 * constructor, and ParseInstallCommandError lets subclasses turn a failed install into a typed
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Composer.Models;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.Logging.Abstractions.Interfaces;
using Environment = System.Environment;

namespace Peldera.SourceResolver.Composer.Services;

public abstract class ComposerBaseService : IComposerService
{
    /// <summary>
    /// Matches a RuntimeException message followed, with no dash between, by a --mirror option with
    /// a quoted value, and captures the quoted value in group 1.
    /// </summary>
    private const string PrivateArtifactoryError = "\\[RuntimeException\\][^-]*--mirror ['\"](.*?)['\"]";
    /// <summary>
    /// The three show commands fill ComposerCommandResults: the tree gives the hierarchy, the full
    /// list gives installed versions, and the no-dev list separates production packages from
    /// development ones.
    /// </summary>
    private const string ArgsToListDependenciesTree = "show --tree --format json";
    private const string ArgsToListDependenciesNoDev = "show --format json --no-dev";
    private const string ArgsToListDependencies = "show --format json";
    /// <summary>
    /// Install and update skip scripts, ignore platform requirements and run without prompts (-n);
    /// subclasses may append extra arguments from the scan settings.
    /// </summary>
    protected const string ArgsToInstallDependenciesUsingConfig = "install --no-scripts --no-autoloader --ignore-platform-reqs -n";
    protected const string ArgsToResolveAndUpdateDependencies = "update --no-scripts --ignore-platform-reqs -n";

    private readonly IComposerDependenciesProvider _composerDependenciesProvider;
    private readonly IComposerCommandExecutor _composerCommandExecutor;
    private readonly IJsonFileParser _jsonFileParser;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    
    /// <summary>
    /// Executable name or path used in every command this class runs and in its log messages.
    /// </summary>
    protected abstract string ComposerPath { get; }
    
    protected ComposerBaseService(IComposerDependenciesProvider composerDependenciesProvider,
        IComposerCommandExecutor composerCommandExecutor, IJsonFileParser jsonFileParser, IFileSystem fileSystem, IExtendedLogger logger)
    {
        _composerDependenciesProvider = composerDependenciesProvider;
        _composerCommandExecutor = composerCommandExecutor;
        _jsonFileParser = jsonFileParser;
        _fileSystem = fileSystem;
        _logger = logger;
    }
    
    /// <summary>
    /// The base version always throws NotImplementedException; both subclasses here override it.
    /// </summary>
    public virtual Task<bool> IsInstalled()
    {
        throw new NotImplementedException("IsInstalled should implemented on concrete implementation.");
    }
    
    public async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string fullFilePath)
    {
        // The project folder is the directory of the given file, and composer.json is taken from
        // there whatever the file's own name is; a null directory becomes an empty string, so the
        // path falls back to a relative composer.json.
        var workingDirectory = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
        var filePath = Path.Combine(workingDirectory, "composer.json");
        // The byte order mark is removed before any Composer command reads the file.
        await _fileSystem.RemoveBomEncode(filePath);

        ComposerCommandResults composerCommandResults;
        try
        {
            // Any failure here, including the exceptions the show helpers raise on a non-zero
            // exit, is caught below and only logged, so the install path still runs.
            composerCommandResults = await GetCommandResults(workingDirectory);
            if (InstallNotNeeded(composerCommandResults))
            {
                PopulateDependencyResolutionService(dependencyResolutionService, composerCommandResults);
                _logger.Info("Dependencies resolved without running install.");
                return;
            }
        }
        catch (Exception e)
        {
            _logger.Warning("Failed to resolve dependencies without running install.", e);
        }

        // This is the second attempt, after installing; errors from the install or from these show
        // commands are not caught and reach the caller.
        await InstallDependencies(workingDirectory);
        composerCommandResults = await GetCommandResults(workingDirectory);
        PopulateDependencyResolutionService(dependencyResolutionService, composerCommandResults);
    }

    /// <summary>
    /// A non-empty tree is the only test; the two flat lists are not checked.
    /// </summary>
    private static bool InstallNotNeeded(ComposerCommandResults commandResults)
    {
        return commandResults.DependenciesTree.Any();
    }

    private async Task<ComposerCommandResults> GetCommandResults(string workingDirectory)
    {
        // The initializer awaits the commands one after another: tree first, then the no-dev list,
        // then the full list.
        return new ComposerCommandResults()
        {
            DependenciesTree = await GetDependenciesTree(workingDirectory),
            ProdDependencies = await GetProdDependencies(workingDirectory),
            AllDependencies = await GetAllDependencies(workingDirectory)
        };
    }

    protected abstract Task InstallDependencies(string workingDirectory);
    
    private void PopulateDependencyResolutionService(IDependencyResolutionService dependencyResolutionService, ComposerCommandResults composerCommandResults)
    {
        // One dictionary is shared across all top-level tree entries, so the provider can spot
        // packages already recorded under another root.
        var extractedDependencies = new Dictionary<ResolvedDependencyId, ResolvedDependencyV2>();
        foreach (var dependency in composerCommandResults.DependenciesTree)
        {
            _composerDependenciesProvider.ResolveDependency(dependency, composerCommandResults,
                dependencyResolutionService, extractedDependencies);
        }
    }

    private async Task<IReadOnlyList<ComposerDependency>> GetDependenciesTree(string workingDirectory)
    {
        var output = await GetDependenciesTree(ComposerPath, workingDirectory);
        // An empty tree is only logged here; ResolveDependencies decides whether to install.
        if (output.Dependencies.IsNullOrEmpty())
        {
            _logger.Info($"'{ComposerPath} {ArgsToInstallDependenciesUsingConfig}' command did not install any dependencies.");
        }

        return output.Dependencies;
    }
    
    private async Task<IReadOnlyList<ComposerDependency>> GetAllDependencies(string workingDirectory)
    {
        var output = await GetDependenciesList(ComposerPath, workingDirectory, ArgsToListDependencies);
        if (output.Dependencies.IsNullOrEmpty())
        {
            _logger.Info($"'{ComposerPath} {ArgsToInstallDependenciesUsingConfig}' command did not install any dependencies.");
        }

        return output.Dependencies;
    }

    private async Task<IReadOnlyList<ComposerDependency>> GetProdDependencies(string workingDirectory)
    {
        var output = await GetDependenciesList(ComposerPath, workingDirectory, ArgsToListDependenciesNoDev);
        if (output.Dependencies.IsNullOrEmpty())
        {
            _logger.Info($"'{ComposerPath} {ArgsToInstallDependenciesUsingConfig}' command did not install any dependencies.");
        }
        return output.Dependencies;
    }
    
    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw
    /// ParseInstallCommandError(...). If the error text has no mirror match, it gives a generic
    /// install failure; if it has one, it gives a private-repository exception whose message adds a
    /// line for the captured address.
    /// </summary>
    protected static Exception ParseInstallCommandError(CommandResult processOutput, string command)
    {
        var privateArtifactoryMatch = Regex.Match(processOutput.Error, PrivateArtifactoryError);
        if (!privateArtifactoryMatch.Success)
        {
            return new InstallDependenciesFailureException(
                "Failed to install Composer dependencies",
                ResolvingModuleType.COMPOSER, command, processOutput.Error, processOutput.Output);
        }

        // Regex.Match returns only the first match, and group 1 is not repeated, so Captures holds
        // one value: for an error ending in --mirror 'x', the message gains the line Can't access
        // address: x.
        var unreachableArtifacts = privateArtifactoryMatch.Groups[1].Captures.Select(x => "Can't access address: " + x.Value);
        return new PrivateArtifactoryInaccessibleException(
            "Failed to install Composer dependencies " + Environment.NewLine + string.Join(Environment.NewLine, unreachableArtifacts), ResolvingModuleType.COMPOSER, command, processOutput.Error, processOutput.Output);
    }

    private async Task<ComposerShowOutput> GetDependenciesTree(string composerPath, string workingDirectory)
    {
        var processOutput = await _composerCommandExecutor.ExecuteComposerCommand(workingDirectory, composerPath, ArgsToListDependenciesTree);
        
        // A non-zero exit throws BuildDependenciesHierarchyException with the arguments and both
        // output streams; the first attempt in ResolveDependencies catches it.
        if (processOutput.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException("Failed getting composer tree", ResolvingModuleType.COMPOSER, ArgsToListDependenciesTree, processOutput.Error, processOutput.Output); 
        }

        return ParseDependenciesTreeOutput(processOutput.Output);
    }
    
    private ComposerShowOutput ParseDependenciesTreeOutput(string output)
    {
        // Empty output, or text that is not a JSON object, gives an empty package list rather than
        // an error, and InstallNotNeeded then reads that as needing an install.
        return !string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output)
            ? _jsonFileParser.ParseString<ComposerShowOutput>(output)
            : new ComposerShowOutput()
            {
                Dependencies = new List<ComposerDependency>()
            };
    }
    
    private async Task<ComposerShowOutput> GetDependenciesList(string composerPath, string workingDirectory, string commandArgs)
    {
        var processOutput = await _composerCommandExecutor.ExecuteComposerCommand(workingDirectory, composerPath, commandArgs);
        
        if (processOutput.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException("Failed getting composer dependencies list", ResolvingModuleType.COMPOSER, commandArgs, processOutput.Error, processOutput.Output); 
        }

        return ParseDependenciesListOutput(processOutput.Output);
    }
    
    private ComposerShowOutput ParseDependenciesListOutput(string output)
    {
        return !string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output)
            ? _jsonFileParser.ParseString<ComposerShowOutput>(output)
            : new ComposerShowOutput()
            {
                Dependencies = new List<ComposerDependency>()
            };
    }
}
