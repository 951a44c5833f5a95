/*
 * Resolves sbt dependencies for a build file by temporarily editing the project so sbt writes
 * dependency graphs, then running sbt and parsing the graphs it reports. ResolveDependencies saves
 * the original .sbtopts and project/plugins.sbt contents and adds the dependency-graph plugin plus
 * proxy or resolver options. It then runs the compile and test dependencyDot tasks and restores
 * both files even on failure. The compile task's output names the dot files. For each directory
 * found, the compile and test graphs are parsed, test-only entries are flagged as development
 * dependencies, and the dot files are deleted.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Sbt.Models;
using Peldera.SourceResolver.Sbt.Proxy;

namespace Peldera.SourceResolver.Sbt.Services;

public sealed class SbtService : ISbtService
{
    private readonly IScanArguments _scanArguments;
    private readonly ISbtCommandExecutor _sbtCommandExecutor;
    private readonly IFileSystem _fileSystem;
    private readonly ISbtProxyBuilder _proxyBuilder;
    private readonly IExtendedLogger _logger;

    private const string SbtDependenciesCommand = "sbt \"dependencyDot\"";
    private const string SbtDependenciesTestCommand = "sbt \"test:dependencyDot\"";

    /// <summary>
    /// Captures the path after "Wrote dependency graph to", skipping leading quotes and stopping at
    /// the next quote; e.g. "Wrote dependency graph to '/p/target/dependencies-compile.dot'" gives
    /// "/p/target/dependencies-compile.dot".
    /// </summary>
    private const string DotFileRegex = @"Wrote dependency graph to \'*(?<dot>[^\']*)";

    public SbtService(
        ISbtCommandExecutor sbtCommandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        ISbtProxyBuilder proxyBuilder,
        IExtendedLogger logger)
    {
        _sbtCommandExecutor = sbtCommandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
        _proxyBuilder = proxyBuilder;
        _logger = logger;
    }

    public async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> ResolveDependencies(
        string fullFilePath)
    {
        // A missing sbt entry leaves the extra parameters null, and they are passed to the
        // executor as they are.
        _scanArguments.AdditionalScanArguments.TryGetValue(Infrastructure.DependencyType.Sbt,
            out var sbtAdditionalParameters);

        var dirPath = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
        var sbtOptsFile = Path.Combine(dirPath, ".sbtopts");
        var pluginsFile = Path.Combine(dirPath, "project", "plugins.sbt");
        
        // Contents to restore after sbt execution
        var contentSbtOpts = await _fileSystem.ReadFileAsync(sbtOptsFile);
        var pluginsContent = await _fileSystem.ReadFileAsync(pluginsFile);

        // An empty string here means no proxy, which CreateFileSbtOpts treats as nothing to add.
        var proxiesParameters = _proxyBuilder.GetProxy(_scanArguments.Proxies);
        IEnumerable<string> dotFilesPaths;
        try
        {
            await AddDependencyGraphPlugin(pluginsFile);
            await CreateFileSbtOpts(sbtOptsFile, contentSbtOpts, proxiesParameters);
            var sbtDependenciesCommandOutput =
                await _sbtCommandExecutor.ExecuteCommand(dirPath, SbtDependenciesCommand, sbtAdditionalParameters);
            // The test task's output is not parsed; its dot file is looked for beside the compile
            // one, in the directories found from the first run.
            await _sbtCommandExecutor.ExecuteCommand(dirPath, SbtDependenciesTestCommand, sbtAdditionalParameters);
            
            // Only the compile run's output is searched; no match gives an empty list and
            // therefore an empty result.
            dotFilesPaths = GetDotFiles(sbtDependenciesCommandOutput);
        }
        finally
        {
            // Restore original contents to ensure clean repository state
            _fileSystem.RestoreContent(sbtOptsFile, contentSbtOpts);
            _fileSystem.RestoreContent(pluginsFile, pluginsContent);
        }

        return await GenerateSbtTextTree(dotFilesPaths);
    }

    private static IEnumerable<string> GetDotFiles(string text)
    {
        var result = new List<string>();
        var match = Regex.Matches(text, DotFileRegex);
        if (match.Count < 1)
        {
            return result;
        }

        result = match.Select(match => match.Groups["dot"].Value).ToList();

        return result;
    }

    private async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> GenerateSbtTextTree(
        IEnumerable<string> dotFilesPaths)
    {
        var result = new List<DependencyServiceResolutionResult<SbtTextTreeRow>>();
        // Several reported paths in one directory collapse to one entry, so each directory's pair
        // of dot files is read once.
        var dotFilesDirectory = dotFilesPaths.Select(s => Path.GetDirectoryName(s) ?? string.Empty).Distinct();
        
        foreach (var dotFilePath in dotFilesDirectory)
        {
            _logger.Info("Collecting dependencies from: " + dotFilePath);
            var dependenciesCompile = Path.Combine(dotFilePath, "dependencies-compile.dot");
            var dependenciesTest = Path.Combine(dotFilePath, "dependencies-test.dot");
            try
            {
                var compileTree = await GetDependencies(dependenciesCompile);
                var testTree = await GetDependencies(dependenciesTest);
                // Only the test tree is kept: entries also in the compile tree stay regular
                // dependencies, and the rest are marked as development ones.
                SetDevDependencies(testTree.Dependencies, compileTree.Dependencies);
                result.Add(testTree);
            }
            catch (Exception e)
            {
                // A failure for one directory is logged and skipped, so the remaining directories
                // are still processed.
                _logger.Error("An error occured while parsing dependencies for path: " + dotFilePath, e);
            }
            finally
            {
                _fileSystem.DeleteFile(dependenciesCompile);
                _fileSystem.DeleteFile(dependenciesTest);
            }
        }

        return result;
    }

    private async Task<DependencyServiceResolutionResult<SbtTextTreeRow>> GetDependencies(string dotFilePath)
    {
        // A read failure is not caught here and reaches the per-directory handler in
        // GenerateSbtTextTree.
        var dotFileContent = await _fileSystem.ReadFileAsync(dotFilePath);
        try
        {
            return SbtTextTreeRow.Parse(dotFileContent);
        }
        catch (BuildDependenciesHierarchyException bdhe)
        {
            bdhe.Log(_logger);
            // Parse errors yield an empty result instead of an exception, so the caller still gets
            // an entry for this file.
            return new DependencyServiceResolutionResult<SbtTextTreeRow>();
        }
        catch (Exception e)
        {
            _logger.Error("An error occured while parsing dependencies for file: " + dotFilePath, e);
            return new DependencyServiceResolutionResult<SbtTextTreeRow>();
        }
    }

    private void SetDevDependencies(
        IEnumerable<SbtTextTreeRow> testDependencies,
        IEnumerable<SbtTextTreeRow> compileDependencies)
    {
        foreach (var dependency in testDependencies)
        {
            // Matching uses Compare (organization, name and version) and scans the whole compile
            // list for every test entry.
            if (!compileDependencies.Any(elem => elem.Compare(dependency)))
            {
                dependency.SetAsDevDependency();
            }
        }
    }

    private async Task CreateFileSbtOpts(
        string fileName,
        string contentSbtOpts,
        string proxiesParameters)
    {
        // Without partial-result resolution this proxy-only write is the final content; with it,
        // the write at the end replaces it.
        if (!proxiesParameters.IsNullOrEmpty())
        {
            await _fileSystem.WriteFileAsync(fileName, proxiesParameters.Replace(" ", "\n"));
        }

        // With no proxy and this flag off, .sbtopts is never written here.
        if (!_scanArguments.ShouldResolvePartialResults)
        {
            return;
        }

        _logger.Debug("Enforcing Ivy resolver for SBT");
        var txt = contentSbtOpts;
        // Existing resolver flags are flipped in place, e.g. "-Dsbt.ivy=false" becomes
        // "-Dsbt.ivy=true" and "-Dsbt.coursier=true" becomes "-Dsbt.coursier=false".
        if (txt.Contains("Dsbt.ivy=false") || txt.Contains("Dsbt.coursier=true"))
        {
            txt = txt.Replace("-Dsbt.ivy=false", "-Dsbt.ivy=true");
            txt = txt.Replace("-Dsbt.coursier=true", "-Dsbt.coursier=false");
        }
        else if (string.IsNullOrEmpty(contentSbtOpts))
        {
            // Any other existing content is written back unchanged, followed by the proxy lines.
            txt = "-Dsbt.ivy=true\n-Dsbt.coursier=false";
        }

        if (!proxiesParameters.IsNullOrEmpty())
        {
            // Each space-separated argument goes on its own line, e.g. "-Dhttps.proxyHost=h
            // -Dhttps.proxyPort=8080" becomes two lines appended after the resolver options.
            txt = $"{txt}\n{proxiesParameters.Replace(" ", "\n")}";
        }

        await _fileSystem.WriteFileAsync(fileName, txt);
    }

    private async Task AddDependencyGraphPlugin(string pluginsFilePath)
    {
        var txt = await _fileSystem.ReadFileAsync(pluginsFilePath);
        // The plugin line is appended only when that exact text is absent, so repeated scans don't
        // add it twice.
        if (!txt.Contains("addSbtPlugin(\"net.virtual-void\" % \"sbt-dependency-graph\" % \"0.10.0-RC1\")"))
        {
            txt += "\naddSbtPlugin(\"net.virtual-void\" % \"sbt-dependency-graph\" % \"0.10.0-RC1\")";
        }

        if (!_fileSystem.FileExists(pluginsFilePath))
        {
            _fileSystem.CreateFile(pluginsFilePath);
        }

        await _fileSystem.WriteFileAsync(pluginsFilePath, txt);
    }
}
