/*
 * Resolves a Maven project's dependency tree by running the Maven CLI and feeding its text output
 * into the shared dependency resolution service. When the scan arguments carry proxies,
 * TryResolveDependencies first writes a settings.xml with those proxies merged in. It also
 * registers two cleanups: one restores the original settings content, or deletes a file it
 * created, and one removes the tree output file. Both run in the finally block whatever the
 * outcome. A nonzero CLI exit becomes a typed exception chosen by matching the output text, and
 * each failure sets a status and message on the service before it is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.Maven.CommandGenerator;
using Peldera.SourceResolver.Maven.FileSystemProvider;
using Peldera.SourceResolver.Maven.Models;
using Peldera.SourceResolver.Maven.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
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
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;

        /// <summary>
        /// Group 1 takes the repository text between "from/to " and the space before the opening
        /// parenthesis, with no letter w allowed; group 2 takes the text inside the parentheses.
        /// For example "...from/to corp-repo (REPO_URL):" gives "corp-repo" and "REPO_URL".
        /// </summary>
        private const string PrivateArtifactoryErrorRegex =
            "Could not transfer artifact [^\\(]*from/to ([^w]*) \\((.*?)\\):";

        /// <summary>
        /// Used as a regex pattern, but it holds no special characters, so it matches exactly this
        /// text in the CLI output.
        /// </summary>
        private const string BadPomFiles = "Non-parseable POM ";

        public MavenService(IMavenCommandExecutor mavenCommandExecutor,
                                IMavenCommandGenerator mavenCommandGenerator,
                                IMavenFileSystemProvider mavenFileSystemProvider,
                                IFileSystem fileSystem,
                                IMavenProxyBuilder proxyBuilder,
                                IScanArgumentsProvider scanArgumentsProvider,
                                IExtendedLogger logger)
        {
            // The scan arguments object is fetched once at construction and reused by every call
            // on this instance.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _mavenFileSystemProvider = mavenFileSystemProvider;
            _mavenCommandGenerator = mavenCommandGenerator;
            _mavenCommandExecutor = mavenCommandExecutor;
            _proxyBuilder = proxyBuilder;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public async Task<bool> TryResolveDependencies(
            IDependencyResolutionService dependencyResolutionService,
            MavenResolveOptions options,
            string workingDirectory,
            string relativeFilePath,
            string pathSettingsFile)
        {
            // Without Maven the method returns false with MissingDependencies; this is its only
            // false return, since every other failure is rethrown.
            if (!await _mavenCommandExecutor.IsMavenInstalled())
            {
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.MissingDependencies);
                return false;
            }

            var originalSettingsFileContent = string.Empty;
            // Proxy handling overwrites the settings file, so the target path and its original
            // text are captured first for the later restore.
            var hasProxies = !_scanArguments.Proxies.IsNullOrEmpty();

            if (hasProxies)
            {
                // With proxies, the caller's pathSettingsFile is replaced by the configured file
                // if options names one, else by settings.xml in the working directory; without
                // proxies the argument reaches the CLI unchanged.
                pathSettingsFile = options.ConfigFileFullPath.IsNullOrEmpty()
                    ? Path.Combine(workingDirectory, "settings.xml") : options.ConfigFileFullPath;

                // A missing file is recorded as empty text, which later makes the restore delete
                // the file instead of rewriting it.
                originalSettingsFileContent = _fileSystem.File.Exists(pathSettingsFile)
                    ? _fileSystem.ReadFile(pathSettingsFile, _logger)
                    : string.Empty;

                var xmlProxies = _proxyBuilder.GetProxy(_scanArguments.Proxies);
                HandleProxies(pathSettingsFile, originalSettingsFileContent, xmlProxies);
            }

            // If there is no Maven entry, subModules keeps its type's default and is passed to
            // BuildArgs as is.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Maven, out var subModules);

            var outputFilePath = _mavenFileSystemProvider.GetOutputFile(workingDirectory);
            // This cleanup runs in the finally block, so a tree file left by an earlier run is
            // parsed once here and then removed.
            var disposeOutputFile = new Disposable(() =>
            {
                if (_fileSystem.File.Exists(outputFilePath))
                {
                    _fileSystem.DeleteFile(outputFilePath, _logger);
                }
            }, _logger);

            // Registered even without proxies; the flag check inside keeps it from touching the
            // settings file in that case.
            var restoreSettings = new Disposable(() =>
            {
                if (hasProxies)
                {
                    RestoreSettingsXmlFile(pathSettingsFile, originalSettingsFileContent);
                }
            }, _logger);
            
            try
            {
                // An existing tree file skips the CLI call, and that file is parsed as if this run
                // had produced it.
                if (!_fileSystem.File.Exists(outputFilePath))
                {
                    var cliArgs = _mavenCommandGenerator.BuildArgs(pathSettingsFile, subModules);
                    await InvokeCliForDependencyResolution(workingDirectory, cliArgs);
                }
                else
                {
                    _logger.Info($"Maven dependency tree already exists, skip mvn command for {relativeFilePath}");
                }

                // handle output and build dependency tree
                DependencyResolutionResult(dependencyResolutionService, outputFilePath, relativeFilePath);

                return true;
            }
            catch (PackageManagerException ex)
            {
                ex.Log(_logger);
                dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                dependencyResolutionService.SetMessage($"Maven package manager failed - {ex.Message}");
                throw;
            }
            catch (Exception e)
            {
                _logger.Warning("MavenDependencyResolver failed.", e);
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.OtherFailure);
                dependencyResolutionService.SetMessage($"MavenDependencyResolver failed - {e.Message}");
                throw;
            }
            finally
            {
                disposeOutputFile.Dispose();
                restoreSettings.Dispose();
            }
        }

        private void HandleProxies(string pathSettingsFile,string originalSettingsFileContent,
            IEnumerable<Models.Proxy> xmlProxies)
        {
            // Empty or missing original content yields a settings document holding only the
            // proxies; otherwise the proxies are merged into the existing document.
            var settingXmlContent = originalSettingsFileContent.IsNullOrEmpty()
                ? CreateSettingsXml(xmlProxies)
                : AppendProxyToSettingsXml(originalSettingsFileContent, xmlProxies);

            // The new XML overwrites the file in place; the original text stays with the caller
            // for RestoreSettingsXmlFile.
            _fileSystem.WriteFile(pathSettingsFile, WriteSettingsXml(settingXmlContent));
        }

        private static Settings AppendProxyToSettingsXml(string originalFileSettingsContent, IEnumerable<Models.Proxy> proxies)
        {
            Settings mavenSettingsXml;

            try
            {
                // XmlSerializer drops elements that Settings does not map, so the rewritten file
                // keeps only the mapped sections of the original.
                var serializer = new XmlSerializer(typeof(Settings));
                using var reader = new StringReader(originalFileSettingsContent);
                mavenSettingsXml = (Settings)serializer.Deserialize(reader) ?? CreateSettingsXml(proxies);
                // A missing proxies element or list is created first so the Add below cannot hit
                // null; existing proxies are kept and the new ones follow them.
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

        private static string WriteSettingsXml(Settings mavenSettingsXml)
        {
            // Output contains only the members mapped in Settings, under the root name and
            // namespace from its XmlRoot attribute.
            var xmlSerializer = new XmlSerializer(typeof(Settings));
            using var sw = new StringWriter();
            xmlSerializer.Serialize(sw, mavenSettingsXml);
            return sw.ToString();
        }

        private void RestoreSettingsXmlFile(string pathSettingsFile, string originalFileSettingsContent)
        {
            // Empty original content means the file was absent or empty before the run, so the
            // file written for the proxies is deleted rather than rewritten.
            if (string.IsNullOrEmpty(originalFileSettingsContent))
            {
                _fileSystem.DeleteFile(pathSettingsFile, _logger);
                return;
            }

            _fileSystem.WriteFile(pathSettingsFile, originalFileSettingsContent);
        }

        private async Task InvokeCliForDependencyResolution(string workingDirectory, string command)
        {
            var result = await _mavenCommandExecutor.InvokeCliService(workingDirectory, command);

            // Only the exit code decides failure; the output text is inspected afterward just to
            // choose the exception type.
            if (result.ExitCode != 0)
            {
                _logger.Debug($"Maven dependency resolution step has failed with exit code {result.ExitCode}");
                throw ParseDependencyTreeCommandError(command, result.Output, result.Error);
            }
        }

        private void DependencyResolutionResult(IDependencyResolutionService dependencyResolutionService, string outputFilePath, string manifestFileRelativePath)
        {
            var dependenciesTextFileContent = _fileSystem.ReadFile(outputFilePath, _logger);
            _logger.Debug("Dependency tree: " + dependenciesTextFileContent);

            var rows = MavenTextTreeRow.Parse(new Dictionary<string, string>(), dependenciesTextFileContent);

            // Earlier results on the service are cleared before the manifest path, module type and
            // tree rows are set, and Success is set only once the tree resolution returns without
            // throwing.
            dependencyResolutionService.ResetDependencyResolution();
            dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Maven);
            TextTreeDependencyResolver<MavenTextTreeRow>.ResolveTreeDependencies(rows, dependencyResolutionService);
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        }

        private static Exception ParseDependencyTreeCommandError(string command, string processOutput, string processError)
        {
            // The invalid POM check takes priority over the repository check when both texts
            // appear.
            if (Regex.IsMatch(processOutput, BadPomFiles))
            {
                return new InvalidFileException("Invalid POM file", ResolvingModuleType.Maven, command, processError, processOutput);
            }

            var result = Regex.Match(processOutput, PrivateArtifactoryErrorRegex);
            // Only the standard output text is searched, so a message that appears only in the
            // error text leads to the generic install failure.
            if (!result.Success)
            {
                return new InstallDependenciesFailureException("Failed to install dependencies", ResolvingModuleType.Maven, command, processError, processOutput);
            }

            var unresolvedRepositories = ExtractUnresolvedRepositories(result);
            return new PrivateArtifactoryInaccessibleException($"{"Failed to install dependencies"} {Environment.NewLine} {string.Join(Environment.NewLine, unresolvedRepositories)}", ResolvingModuleType.Maven, command, processError, processOutput);
        }

        private static IEnumerable<string> ExtractUnresolvedRepositories(Match result)
        {
            // Skip(1) drops group 0, the whole match, leaving the repository group and the
            // location group.
            var unresolvedRepositories = result.Groups.Cast<Group>().Skip(1).Select(x => x.Captures);
            // Regex.Match returns only the first match and neither group repeats, so each holds
            // one capture and the zip yields one message; "corp-repo" and "REPO_URL" give
            // "Repository 'corp-repo' not found at REPO_URL".
            var unresolvedRepositoriesWithPath = unresolvedRepositories.ElementAt(0).Zip(unresolvedRepositories.ElementAt(1), (x, y) => new { group1 = x, group2 = y });
            return unresolvedRepositoriesWithPath.Select(x => $"Repository '{x.group1}' not found at {x.group2}");
        }
    }
}
