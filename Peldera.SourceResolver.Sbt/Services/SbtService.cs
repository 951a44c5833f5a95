/*
 * Resolves sbt dependencies by temporarily editing the project so sbt writes dependency graphs as
 * DOT files, then parsing those files. ResolveDependencies saves the contents of .sbtopts and
 * project/plugins.sbt, adds the dependency-graph plugin plus proxy and Ivy options, and runs the
 * compile and test dependencyDot commands. Both files are restored in a finally block. DOT paths
 * reported by the compile run are grouped by directory, and each directory's compile and test
 * graphs are read. Test entries with no match in the compile graph are marked as dev dependencies.
 * Both DOT files are deleted after each directory is processed, whether parsing succeeded or not.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Sbt.Models;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.Infra;

namespace Peldera.SourceResolver.Sbt.Services;

public sealed class SbtService : ISbtService
{
    private readonly IScanArguments _scanArguments;
    private readonly ISbtCommandExecutor _sbtCommandExecutor;
    private readonly IFileSystem _fileSystem;
    private readonly IProxyBuilder _proxyBuilder;
    private readonly IExtendedLogger _logger;
    private readonly IPermissionsManager _permissionsManager;
    private readonly IUserContext _userContext;

    private const string SbtDependenciesCommand = "sbt \"dependencyDot\"";
    private const string SbtDependenciesTestCommand = "sbt \"test:dependencyDot\"";

    /// <summary>
    /// Captures the path after "Wrote dependency graph to ", skipping any leading quotes and
    /// stopping at the next quote.
    /// </summary>
    private const string DotFileRegex = @"Wrote dependency graph to \'*(?<dot>[^\']*)";

    private readonly CancellationTokenContext _cancellationToken;

    public SbtService(
        ISbtCommandExecutor sbtCommandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IProxyBuilder proxyBuilder,
        ICancellationTokenProvider cancellationTokenProvider,
        IExtendedLogger logger,
        IPermissionsManager permissionsManager,
        IUserContextProvider userContextProvider)
    {
        _sbtCommandExecutor = sbtCommandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
        _proxyBuilder = proxyBuilder;
        _logger = logger;
        _permissionsManager = permissionsManager;
        _userContext = userContextProvider.GetUserContext();
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    /// <summary>
    /// Executing sbt can be tricky and not always work the same depending on the sbt version and operative system installed. 
    /// Some other times sbt needs access to private repositories. 	
    /// </summary>
    public async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> ResolveDependencies(string fullFilePath)
    {
        // When no sbt-specific arguments were supplied, TryGetValue leaves the value at its
        // default, and that value is passed to the executor as is.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Sbt, out var sbtAdditionalParameters);

        // Falls back to an empty string when the build file path has no directory part.
        var dirPath = _fileSystem.Path.GetDirectoryName(fullFilePath) ?? "";
        var sbtOptsFile = _fileSystem.Path.Combine(dirPath, ".sbtopts");
        var pluginsFile = _fileSystem.Path.Combine(dirPath, "project", "plugins.sbt");

        // The original contents are captured before any edit, so the finally block can put them
        // back.
        var contentSbtOpts = await _fileSystem.ReadFileAsync(sbtOptsFile, _logger, _cancellationToken.ScanCombinedCancellationToken);
        var pluginsContent = await _fileSystem.ReadFileAsync(pluginsFile, _logger, _cancellationToken.ScanCombinedCancellationToken);
        var proxyParameters = _proxyBuilder.GetProxy(_scanArguments.Proxies, true);
        IEnumerable<string> dotFilesPaths;

        try
        {
            await AddDependencyGraphPlugin(pluginsFile, pluginsContent);
            await CreateFileSbtOpts(sbtOptsFile, contentSbtOpts, proxyParameters);
            var sbtDependenciesCommandOutput = await _sbtCommandExecutor.ExecuteCommand(dirPath, SbtDependenciesCommand, sbtAdditionalParameters);
            // This run's output is not parsed. Its dependencies-test.dot file is found later by
            // its fixed name in the same directory as the compile output.
            await _sbtCommandExecutor.ExecuteCommand(dirPath, SbtDependenciesTestCommand, sbtAdditionalParameters);

            dotFilesPaths = GetDotFiles(sbtDependenciesCommandOutput);
        }
        finally
        {
            // Restoration runs even when an sbt command throws. The exception still propagates
            // afterwards, and no tree is generated.
            await _fileSystem.RestoreContentAsync(sbtOptsFile, contentSbtOpts, _logger, _cancellationToken.ScanCombinedCancellationToken);
            await _fileSystem.RestoreContentAsync(pluginsFile, pluginsContent, _logger, _cancellationToken.ScanCombinedCancellationToken);
        }

        return await GenerateSbtTextTree(dotFilesPaths);
    }

    /// <summary>
    /// Returns an empty list when the output contains no "Wrote dependency graph" lines.
    /// </summary>
    private static IEnumerable<string> GetDotFiles(string text)
    {
        var filesPath = new List<string>();
        var matches = Regex.Matches(text, DotFileRegex);

        if (matches.Count < 1)
        {
            return filesPath;
        }

        filesPath = matches.Select(match => match.Groups["dot"].Value).ToList();

        return filesPath;
    }

    private async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> GenerateSbtTextTree (IEnumerable<string> dotFilesPaths)
    {
        var result = new List<DependencyServiceResolutionResult<SbtTextTreeRow>>();

        // Several reported paths in the same folder collapse into one entry, so each directory is
        // parsed and cleaned up once.
        var uniquePaths = dotFilesPaths.Select(GetDotFileDirectory).Distinct();

        foreach (var dotFileDirectory in uniquePaths)
        {
            _logger.Info($"Collecting dependencies from: {dotFileDirectory}");

            var dependenciesCompile = _fileSystem.Path.Combine(dotFileDirectory, "dependencies-compile.dot");
            var dependenciesTest = _fileSystem.Path.Combine(dotFileDirectory, "dependencies-test.dot");
            
            try
            {
                var compileTree = await GetDependencies(dependenciesCompile);
                var testTree = await GetDependencies(dependenciesTest);

                // The test graph is the one kept for this directory. Its entries that also appear
                // in the compile graph remain regular dependencies.
                SetDevDependencies(testTree.Dependencies, compileTree.Dependencies);
                
                result.Add(testTree);
            }
            catch (Exception ex)
            {
                // A failure in one directory is logged, and the loop moves on to the next
                // directory.
                _logger.Warning($"An error occured while parsing dependencies for path: {dotFileDirectory}", ex);
                continue;
            }
            finally
            {
                // Both DOT files are removed whether parsing succeeded or failed.
                _fileSystem.DeleteFile(dependenciesCompile, _logger);
                _fileSystem.DeleteFile(dependenciesTest, _logger);
            }
        }

        return result;
    }

    private string GetDotFileDirectory(string s) => _fileSystem.Path.GetDirectoryName(s) ?? string.Empty;

    /// <summary>
    /// Parse failures produce an empty result instead of an exception.
    /// BuildDependenciesHierarchyException logs itself through its own Log method.
    /// </summary>
    private async Task<DependencyServiceResolutionResult<SbtTextTreeRow>> GetDependencies(string dotFilePath)
    {
        try
        {
            return SbtTextTreeRow.Parse(await _fileSystem.ReadFileAsync(dotFilePath, _logger, _cancellationToken.ScanCombinedCancellationToken));
        }
        catch (BuildDependenciesHierarchyException ex)
        {
            ex.Log(_logger);

            return new DependencyServiceResolutionResult<SbtTextTreeRow>();
        }
        catch (Exception ex)
        {
            _logger.Warning($"An error occured while parsing dependencies for file: {dotFilePath}", ex);

            return new DependencyServiceResolutionResult<SbtTextTreeRow>();
        }
    }

    /// <summary>
    /// A test entry is flagged only when no compile entry matches it by SbtTextTreeRow.Compare.
    /// This checks every compile entry against every test entry.
    /// </summary>
    private void SetDevDependencies(IEnumerable<SbtTextTreeRow> testDependencies, IEnumerable<SbtTextTreeRow> compileDependencies)
    {
        foreach (var dependency in testDependencies)
        {
            if (!compileDependencies.Any(elem => elem.Compare(dependency)))
            {
                dependency.SetAsDevDependency();
            }
        }
    }

    /// <summary>
    /// Proxy parameters are written one per line by turning spaces into newlines, so "-Da=1 -Db=2"
    /// becomes two lines. When partial results are not requested, the file then holds only those
    /// lines until the finally block restores the original.
    /// </summary>
    private async Task CreateFileSbtOpts(string fileName, string contentSbtOpts, string proxiesParameters)
    {
        if (!proxiesParameters.IsNullOrEmpty())
        {
            await _fileSystem.WriteFileAsync(fileName, proxiesParameters.Replace(" ", "\n"), _cancellationToken.ScanCombinedCancellationToken);
        }

        if (!_scanArguments.ShouldResolvePartialResults)
        {
            return;
        }

        _logger.Debug($"Enforcing Ivy resolver for SBT");

        var fileContent = contentSbtOpts;

        // Existing options are flipped to force Ivy and disable Coursier. An empty file gets both
        // options written. Any other non-empty content is kept unchanged.
        if (fileContent.Contains("Dsbt.ivy=false") || fileContent.Contains("Dsbt.coursier=true"))
        {
            fileContent = fileContent.Replace("-Dsbt.ivy=false", "-Dsbt.ivy=true");
            fileContent = fileContent.Replace("-Dsbt.coursier=true", $"-Dsbt.coursier=false");
        }
        else if (string.IsNullOrEmpty(contentSbtOpts))
        {
            fileContent = $"-Dsbt.ivy=true{Environment.NewLine}-Dsbt.coursier=false";
        }

        if (!proxiesParameters.IsNullOrEmpty())
        {
            // Proxy lines are appended after the Ivy options, so the final file carries both.
            fileContent = $"{fileContent}\n{proxiesParameters.Replace(" ", "\n")}";
        }

        await _fileSystem.WriteFileAsync(fileName, fileContent, _cancellationToken.ScanCombinedCancellationToken);
    }

    /// <summary>
    /// A missing plugins file is created with the managed permissions and given only the plugin
    /// line. An existing file gets the line appended unless it already contains it, in which case
    /// nothing is written.
    /// </summary>
    private async Task AddDependencyGraphPlugin(string pluginsFilePath, string fileContent) 
    {
        if (!_fileSystem.File.Exists(pluginsFilePath))
        {
            _fileSystem.CreateFile(pluginsFilePath, _permissionsManager, _userContext);
            fileContent = "addSbtPlugin(\"net.virtual-void\" % \"sbt-dependency-graph\" % \"0.10.0-RC1\")";
        }
        else if (!fileContent.Contains("addSbtPlugin(\"net.virtual-void\" % \"sbt-dependency-graph\" % \"0.10.0-RC1\")"))
        {
            fileContent = $"{fileContent}{Environment.NewLine}addSbtPlugin(\"net.virtual-void\" % \"sbt-dependency-graph\" % \"0.10.0-RC1\")";
        }
        else return;

        await _fileSystem.WriteFileAsync(pluginsFilePath, fileContent, _cancellationToken.ScanCombinedCancellationToken);
    }
}
