/*
 * Runs Maven for one pom and turns its text dependency tree into resolution results.
 * TryResolveDependencies returns NotOperative early when Maven is absent. When proxies are
 * configured, it first rewrites settings.xml with proxy entries. It then runs the generated
 * command unless an output file already exists, parses that file into the shared resolution
 * service, and returns the results in the new or old tree shape. In finally, the output file is
 * deleted and the settings file is restored or removed. Non-zero exits become exceptions, with
 * private repository transfer failures kept apart from general install failures.
 */
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Castle.Core.Internal;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.Maven.CommandGenerator;
using Peldera.SourceResolver.Maven.FileSystemProvider;
using Peldera.SourceResolver.Maven.Models;
using Peldera.SourceResolver.Maven.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Disposable = Peldera.SourceResolver.Infrastructure.Utils.Disposable;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenService : IMavenService
{
    private readonly IMavenCommandExecutor _mavenCommandExecutor;
    private readonly IMavenCommandGenerator _mavenCommandGenerator;
    private readonly IMavenFileSystemProvider _mavenFileSystemProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IMavenProxyBuilder _proxyBuilder;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Matches Maven's "Could not transfer artifact ... from/to X (Y):" text; group 1 captures X
    /// and group 2 captures Y.
    /// </summary>
    private const string PrivateArtifactoryErrorRegex = @"Could not transfer artifact [^\(]*from/to ([^w]*) \((.*?)\):";

    public MavenService(
        IMavenCommandExecutor mavenCommandExecutor,
        IMavenCommandGenerator mavenCommandGenerator,
        IMavenFileSystemProvider mavenFileSystemProvider,
        IFileSystem fileSystem,
        IMavenProxyBuilder proxyBuilder,
        IScanArgumentsProvider scanArgumentsProvider,
        IDependencyResolutionService dependencyResolutionService,
        IExtendedLogger logger)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _mavenFileSystemProvider = mavenFileSystemProvider;
        _mavenCommandGenerator = mavenCommandGenerator;
        _mavenCommandExecutor = mavenCommandExecutor;
        _proxyBuilder = proxyBuilder;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> TryResolveDependencies(IScanMetadataCollectionScope scope,
        MavenResolveOptions options, string workingDirectory, string relativeFilePath, string? pathSettingsFile)
    {
        // Returned only when Maven is not installed; the catch blocks set its status and message
        // and then rethrow.
        var resolutionResult = new DependencyResolutionResultV2((IEnumerable<ResolvedDependencyV2>?)null, null)
        {
            PackageManagerFile = relativeFilePath,
            ResolvingModuleType = ResolvingModuleType.MavenIndividualFolder,
            DependencyResolverStatus = DependencyResolverStatus.UnexpectedError
        };
        if (!await _mavenCommandExecutor.IsMavenInstalled())
        {
            resolutionResult.DependencyResolverStatus = DependencyResolverStatus.NotOperative;
            return resolutionResult.ToArray();
        }

        var originalSettingsFileContent = string.Empty;
        // Uses the Castle.Core collection IsNullOrEmpty, so a null or empty proxy collection means
        // settings.xml is left untouched and pathSettingsFile passes through as given.
        var hasProxies = !_scanArguments.Proxies.IsNullOrEmpty();

        if (hasProxies)
        {
            // Without a configured settings path, settings.xml in the pom's folder is used, and
            // the Maven command later receives this same path.
            pathSettingsFile = options.ConfigFileFullPath.IsNullOrEmpty()
                ? Path.Combine(workingDirectory, "settings.xml")
                : options.ConfigFileFullPath;

            // The original text is kept so the restore step can write it back; a missing file is
            // recorded as empty, which later makes the restore step delete the generated file.
            originalSettingsFileContent = _fileSystem.FileExists(pathSettingsFile)
                ? await _fileSystem.ReadFileAsync(pathSettingsFile)
                : string.Empty;
            var xmlProxies = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            HandleProxies(pathSettingsFile, originalSettingsFileContent, xmlProxies);
        }

        // additionalArgs keeps its default when no Maven-specific arguments exist and is passed to
        // BuildArgs as is.
        _scanArguments.AdditionalScanArguments.TryGetValue(Infrastructure.DependencyType.Maven, out var additionalArgs);

        var outputFilePath = _mavenFileSystemProvider.GetOutputFile(workingDirectory);
        // An output file left behind would make a later run in the same folder skip Maven and
        // reparse it, so it is deleted afterwards.
        var disposeOutputFile = new Disposable(() =>
        {
            if (_fileSystem.FileExists(outputFilePath))
            {
                _fileSystem.DeleteFile(outputFilePath);
            }
        }, _logger);

        // Captures hasProxies so settings are restored only when this run rewrote them.
        var restoreSettings = new Disposable(() =>
        {
            if (hasProxies)
            {
                RestoreSettingsXmlFile(pathSettingsFile, originalSettingsFileContent);
            }
        }, _logger);

        try
        {
            // An existing output file is reused as the dependency tree instead of running Maven
            // again.
            if (!_fileSystem.FileExists(outputFilePath))
            {
                var command = _mavenCommandGenerator.BuildArgs(pathSettingsFile, additionalArgs);
                await InvokeCliForDependencyResolution(workingDirectory, command, scope);
            }
            else
            {
                _logger.Info($"Maven dependency tree already exists, skip mvn command for {relativeFilePath}");
            }

            DependencyResolutionResult(outputFilePath, relativeFilePath);
            // ShouldUseNewTreeStructure picks which of the service's two result shapes is
            // collected from the state filled in on the previous line.
            return (_scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree())
                .ToArray();
        }
        catch (PackageManagerException diagnosticsException)
        {
            // PackageManagerException carries its own status, which replaces the default
            // UnexpectedError.
            diagnosticsException.Log(_logger);
            resolutionResult.DependencyResolverStatus = diagnosticsException.Status;
            resolutionResult.Message = $"Maven package manager failed - {diagnosticsException.Message}";
            throw;
        }
        catch (Exception e)
        {
            _logger.Error("MavenDependencyResolver failed.", e);
            resolutionResult.DependencyResolverStatus = DependencyResolverStatus.UnexpectedError;
            resolutionResult.Message = $"MavenDependencyResolver failed - {e.Message}";
            throw;
        }
        finally
        {
            // Output cleanup runs before settings restore, and both run whether resolution
            // succeeded or threw.
            disposeOutputFile.Dispose();
            restoreSettings.Dispose();
        }
    }

    private static void HandleProxies(string pathSettingsFile, string originalSettingsFileContent,
        IEnumerable<Models.Proxy> xmlProxies)
    {
        // Empty original content gives a fresh settings document holding only the proxies;
        // otherwise the proxies are appended to the parsed existing document.
        Settings mavenSettingsXml = originalSettingsFileContent.IsNullOrEmpty()
            ? CreateSettingsXml(xmlProxies)
            : AppendProxyToSettingsXml(originalSettingsFileContent, xmlProxies);

        WriteSettingsXmlFile(pathSettingsFile, mavenSettingsXml);
    }

    private static Settings AppendProxyToSettingsXml(string originalFileSettingsContent,
        IEnumerable<Models.Proxy> proxies)
    {
        try
        {
            var serializer = new XmlSerializer(typeof(Settings));
            // DTDs are rejected and no external resources are resolved while reading the existing
            // settings content.
            using var reader = XmlReader.Create(new StringReader(originalFileSettingsContent),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            // A null deserialization result falls back to a fresh proxies-only document.
            Settings mavenSettingsXml = (Settings?)serializer.Deserialize(reader) ??
                CreateSettingsXml(proxies);

            // Existing settings may lack a proxies section or list; both are created before
            // appending, and proxies already present are kept.
            mavenSettingsXml.Proxies ??= new Proxies();
            mavenSettingsXml.Proxies.Proxy ??= new List<Models.Proxy>();

            foreach (Models.Proxy proxy in proxies)
            {
                mavenSettingsXml.Proxies.Proxy.Add(proxy);
            }
            return mavenSettingsXml;
        }
        catch (Exception)
        {
            // Any read or parse failure, such as malformed XML, writes a proxies-only document;
            // the original text is still written back afterwards from originalSettingsFileContent.
            return CreateSettingsXml(proxies);
        }
    }

    private static Settings CreateSettingsXml(IEnumerable<Models.Proxy> proxies)
    {
        var mavenSettingsXml = new Settings
        {
            Proxies = new Proxies {Proxy = new List<Models.Proxy>()}
        };

        foreach (Models.Proxy proxy in proxies)
        {
            mavenSettingsXml.Proxies.Proxy.Add(proxy);
        }

        return mavenSettingsXml;
    }

    private static void WriteSettingsXmlFile(string pathSettingsFile, Settings mavenSettingsXml)
    {
        var serializer = new XmlSerializer(typeof(Settings));
        // StreamWriter with a path creates the file or overwrites it completely.
        var file = new StreamWriter(pathSettingsFile);
        serializer.Serialize(file, mavenSettingsXml);
        file.Close();
    }

    private void RestoreSettingsXmlFile(string pathSettingsFile, string? originalFileSettingsContent)
    {
        // Empty original content, including a file that did not exist, leads to deleting the
        // settings file this run wrote.
        if (string.IsNullOrEmpty(originalFileSettingsContent))
        {
            _fileSystem.DeleteFile(pathSettingsFile);
            return;
        }

        Ensure.NotNullOrEmpty(nameof(pathSettingsFile), pathSettingsFile);
        using StreamWriter file = File.CreateText(pathSettingsFile);
        file.Write(originalFileSettingsContent);
        file.Close();
    }

    private async Task InvokeCliForDependencyResolution(string workingDirectory, string command, IScanMetadataCollectionScope scope)
    {
        // Exit code 0 returns silently; any other code throws an exception built from the process
        // output and error streams.
        var result = await _mavenCommandExecutor.InvokeCliService(workingDirectory, command);
        if (result.ExitCode != 0)
        {
            _logger.Debug($"Maven dependency resolution step has failed with exit code {result.ExitCode}");
            throw ParseDependencyTreeCommandError(command, result.Output, result.Error, scope);
        }
    }

    private void DependencyResolutionResult(string outputFilePath, string manifestFileRelativePath)
    {
        // Parse and read tree
        var dependencyTreeString = File.ReadAllText(outputFilePath);
        _logger.Debug("Dependency tree: " + dependencyTreeString);
        IReadOnlyCollection<MavenTextTreeRow> tree = MavenTextTreeRow.Parse(dependencyTreeString);
        // Reset comes first so that state from an earlier manifest handled by the same service is
        // cleared before this tree is added; the status is set to Resolved only after the tree
        // walk finishes without throwing.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.MavenIndividualFolder);

        TextTreeDependencyResolver<MavenTextTreeRow>.ResolveTreeDependencies(tree, _dependencyResolutionService);

        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Resolved);
    }

    private static Exception ParseDependencyTreeCommandError(
        string command,
        string processOutput,
        string processError,
        IScanMetadataCollectionScope diagnosticsScope)
    {
        // Only standard output is searched; without a match, the failure is reported as a general
        // dependency installation failure.
        Match launcherResult = Regex.Match(processOutput, PrivateArtifactoryErrorRegex);
        if (!launcherResult.Success)
        {
            diagnosticsScope.AddDiagnosticStringValue("CommandResult_Failure", "Dependency installation failure");
            return new InstallDependenciesFailureException(
                "Failed to resolve",
                ResolvingModuleType.MavenIndividualFolder,
                command,
                processError,
                processOutput);
        }

        diagnosticsScope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");

        IEnumerable<string> unresolvedRepositories = ExtractUnresolvedRepositories(launcherResult);

        // The message is "Failed to resolve" followed by one line per unresolved repository.
        return new PrivateArtifactoryInaccessibleException(
            $"{"Failed to resolve"} {Environment.NewLine} {string.Join(Environment.NewLine, unresolvedRepositories)}",
            ResolvingModuleType.MavenIndividualFolder,
            command,
            processError,
            processOutput);
    }

    private static IEnumerable<string> ExtractUnresolvedRepositories(Match result)
    {
        // Skip(1) drops group 0, the whole match, leaving the two capture groups in order.
        IEnumerable<CaptureCollection> captures = result.Groups.Cast<Group>().Skip(1).Select(x => x.Captures);
        // A single Regex.Match gives each group one capture, so the zip yields one pair; "from/to
        // corp (repo-host):" becomes "Repository 'corp' not found at repo-host".
        return captures.ElementAt(0).Zip(
                captures.ElementAt(1),
                (x, y) => new
                {
                    group1 = x, group2 = y
                })
            .Select(x => $"Repository '{x.group1}' not found at {x.group2}");
    }
}
