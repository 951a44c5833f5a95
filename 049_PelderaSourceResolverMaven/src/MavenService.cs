using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Castle.Core.Internal;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.Maven.CommandGenerator;
using Peldera.SourceResolver.Maven.FileSystemProvider;
using Peldera.SourceResolver.Maven.Models;
using Peldera.SourceResolver.Maven.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;


namespace Peldera.SourceResolver.Maven
{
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

        private const string PrivateArtifactoryErrorRegex =
            "Could not transfer artifact [^\\(]*from/to ([^w]*) \\((.*?)\\):";

        private const string BadPomFiles = "Non-parseable POM ";

        public MavenService(IMavenCommandExecutor mavenCommandExecutor,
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

        public async Task<IEnumerable<DependencyResolutionResult>> TryResolveDependencies(
            IScanMetadataCollectionScope scope,
            MavenResolveOptions options,
            string workingDirectory,
            string relativeFilePath,
            string pathSettingsFile)
        {
            var resolutionResult = new DependencyResolutionResultV2(null, null)
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.Maven,
                DependencyResolverStatus = DependencyResolverStatus.OtherFailure
            };

            if (!await _mavenCommandExecutor.IsMavenInstalled())
            {
                resolutionResult.DependencyResolverStatus = DependencyResolverStatus.MissingDependencies;
                return resolutionResult.ToArray();
            }

            var originalSettingsFileContent = string.Empty;
            var hasProxies = !_scanArguments.Proxies.IsNullOrEmpty();

            if (hasProxies)
            {
                pathSettingsFile = options.ConfigFileFullPath.IsNullOrEmpty()
                    ? Path.Combine(workingDirectory, "settings.xml") : options.ConfigFileFullPath;

                originalSettingsFileContent = _fileSystem.FileExists(pathSettingsFile)
                    ? await _fileSystem.ReadFileAsync(pathSettingsFile)
                    : string.Empty;

                var xmlProxies = _proxyBuilder.GetProxy(_scanArguments.Proxies);
                HandleProxies(pathSettingsFile, originalSettingsFileContent, xmlProxies);
            }

            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Maven, out var subModules);

            var outputFilePath = _mavenFileSystemProvider.GetOutputFile(workingDirectory);
            var disposeOutputFile = new Disposable(() =>
            {
                if (_fileSystem.FileExists(outputFilePath))
                {
                    _fileSystem.DeleteFile(outputFilePath);
                }
            }, _logger);

            var restoreSettings = new Disposable(() =>
            {
                if (hasProxies)
                {
                    RestoreSettingsXmlFile(pathSettingsFile, originalSettingsFileContent);
                }
            }, _logger);
            
            try
            {
                if (!_fileSystem.FileExists(outputFilePath))
                {
                    var cliArgs = _mavenCommandGenerator.BuildArgs(pathSettingsFile, subModules);
                    await InvokeCliForDependencyResolution(workingDirectory, cliArgs, scope);
                }
                else
                {
                    _logger.Info($"Maven dependency tree already exists, skip mvn command for {relativeFilePath}");
                }

                // handle output and build dependency tree
                DependencyResolutionResult(outputFilePath, relativeFilePath);

                return _scanArguments.ShouldUseNewTreeStructure
                    ? _dependencyResolutionService.EndDependencyResolution().ToArray()
                    : _dependencyResolutionService.EndDependencyResolutionOldTree().ToArray();
            }
            catch (PackageManagerException ex)
            {
                ex.Log(_logger);
                resolutionResult.DependencyResolverStatus = ex.Status;
                resolutionResult.Message = $"Maven package manager failed - {ex.Message}";
                throw;
            }
            catch (Exception e)
            {
                _logger.Warning("MavenDependencyResolver failed.", e);
                resolutionResult.DependencyResolverStatus = DependencyResolverStatus.OtherFailure;
                resolutionResult.Message = $"MavenDependencyResolver failed - {e.Message}";
                throw;
            }
            finally
            {
                disposeOutputFile.Dispose();
                restoreSettings.Dispose();
            }
        }

        private static void HandleProxies(string pathSettingsFile,string originalSettingsFileContent,
            IEnumerable<Models.Proxy> xmlProxies)
        {
            var settingXmlContent = originalSettingsFileContent.IsNullOrEmpty()
                ? CreateSettingsXml(xmlProxies)
                : AppendProxyToSettingsXml(originalSettingsFileContent, xmlProxies);

            WriteSettingsXmlFile(pathSettingsFile, settingXmlContent);
        }

        private static Settings AppendProxyToSettingsXml(string originalFileSettingsContent, IEnumerable<Models.Proxy> proxies)
        {
            Settings mavenSettingsXml;

            try
            {
                var serializer = new XmlSerializer(typeof(Settings));
                using var reader = new StringReader(originalFileSettingsContent);
                mavenSettingsXml = (Settings)serializer.Deserialize(reader) ?? CreateSettingsXml(proxies);
                mavenSettingsXml.Proxies ??= new Proxies();
                mavenSettingsXml.Proxies.Proxy ??= new List<Models.Proxy>();

                foreach (var proxy in proxies)
                {
                    mavenSettingsXml.Proxies.Proxy.Add(proxy);
                }
            }
            catch (Exception)
            {
                mavenSettingsXml = CreateSettingsXml(proxies);
            }

            return mavenSettingsXml;
        }

        private static Settings CreateSettingsXml(IEnumerable<Models.Proxy> proxies)
        {
            var setting = new Settings {Proxies = new Proxies()};
            setting.Proxies.Proxy = new List<Models.Proxy>();

            foreach (var proxy in proxies)
            {
                setting.Proxies.Proxy.Add(proxy);
            }

            return setting;
        }

        private static void WriteSettingsXmlFile(string pathSettingsFile, Settings mavenSettingsXml)
        {
            var xmlSerializer = new XmlSerializer(typeof(Settings));
            var sw = new StreamWriter(pathSettingsFile);
            xmlSerializer.Serialize(sw, mavenSettingsXml);
            sw.Close();
        }

        private void RestoreSettingsXmlFile(string pathSettingsFile, string originalFileSettingsContent)
        {
            if (string.IsNullOrEmpty(originalFileSettingsContent))
            {
                _fileSystem.DeleteFile(pathSettingsFile);
                return;
            }

            _fileSystem.WriteFile(pathSettingsFile, originalFileSettingsContent);
        }

        private async Task InvokeCliForDependencyResolution(string workingDirectory, string command, IScanMetadataCollectionScope scope)
        {
            var result = await _mavenCommandExecutor.InvokeCliService(workingDirectory, command);

            if (result.ExitCode != 0)
            {
                _logger.Debug($"Maven dependency resolution step has failed with exit code {result.ExitCode}");
                throw ParseDependencyTreeCommandError(command, result.Output, result.Error, scope);
            }
        }

        private void DependencyResolutionResult(string outputFilePath, string manifestFileRelativePath)
        {
            var dependenciesTextFileContent = _fileSystem.ReadFile(outputFilePath);
            _logger.Debug("Dependency tree: " + dependenciesTextFileContent);

            var rows = MavenTextTreeRow.Parse(dependenciesTextFileContent);

            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Maven);
            TextTreeDependencyResolver<MavenTextTreeRow>.ResolveTreeDependencies(rows, _dependencyResolutionService);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        }

        private static Exception ParseDependencyTreeCommandError(string command, string processOutput, string processError, IScanMetadataCollectionScope diagnosticsScope)
        {
            if (Regex.IsMatch(processOutput, BadPomFiles))
            {
                diagnosticsScope.AddDiagnosticStringValue("CommandResult_Failure", "Invalid Manifest file");
                return new InvalidFileException("Invalid POM file", ResolvingModuleType.Maven, command, processError, processOutput);
            }

            var result = Regex.Match(processOutput, PrivateArtifactoryErrorRegex);
            if (!result.Success)
            {
                diagnosticsScope.AddDiagnosticStringValue("CommandResult_Failure", "Dependency installation failure");
                return new InstallDependenciesFailureException("Failed to install dependencies", ResolvingModuleType.Maven, command, processError, processOutput);
            }
            diagnosticsScope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");

            var unresolvedRepositories = ExtractUnresolvedRepositories(result);
            return new PrivateArtifactoryInaccessibleException($"{"Failed to install dependencies"} {Environment.NewLine} {string.Join(Environment.NewLine, unresolvedRepositories)}", ResolvingModuleType.Maven, command, processError, processOutput);
        }

        private static IEnumerable<string> ExtractUnresolvedRepositories(Match result)
        {
            var unresolvedRepositories = result.Groups.Cast<Group>().Skip(1).Select(x => x.Captures);
            var unresolvedRepositoriesWithPath = unresolvedRepositories.ElementAt(0).Zip(unresolvedRepositories.ElementAt(1), (x, y) => new { group1 = x, group2 = y });
            return unresolvedRepositoriesWithPath.Select(x => $"Repository '{x.group1}' not found at {x.group2}");
        }
    }
}
