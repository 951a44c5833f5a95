/*
 * Reads, edits and restores the Ant build.xml used to run Ivy, and creates the folder that
 * receives the Ivy reports. PrepareBuildFile reads the configuration names from the ivy.xml
 * manifest and then inserts a new target into build.xml holding an ivy:resolve element followed by
 * an ivy:report element, which writes XML reports for those configurations to ./ivyReports.
 * Callers take a copy of build.xml with GetBuildFileOriginalContent beforehand and hand it back to
 * RestoreBuildFile afterwards, as the resolver does. Async reads and writes use the scan's
 * combined cancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using static Peldera.SourceResolver.Ivy.Constants;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyFileUtils : IIvyFileUtils
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IOperatingSystemProvider _operatingSystemProvider;
        /// <summary>
        /// Token context fetched once from the scan; its combined token is passed to every async
        /// read, write and restore here.
        /// </summary>
        private readonly CancellationTokenContext _cancellationToken;

        public IvyFileUtils(IFileSystem fileSystem,
            IExtendedLogger logger,
            IOperatingSystemProvider operatingSystemProvider,
            ICancellationTokenProvider cancellationTokenProvider)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            _operatingSystemProvider = operatingSystemProvider;
            _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        }

        public async Task<string> GetBuildFileOriginalContent(string workingDirectory, string buildFileRelativeFilePath)
        {
            var buildFileFullPath = _fileSystem.Path.Combine(workingDirectory, buildFileRelativeFilePath);
            return await _fileSystem.ReadFileAsync(buildFileFullPath, _logger, _cancellationToken.ScanCombinedCancellationToken).ConfigureAwait(false);
        }

        public Task RestoreBuildFile(string baseDirectory, string buildFileRelativePath,
            string originalContent)
        {
            var buildFileFullPath = _fileSystem.Path.Combine(baseDirectory, buildFileRelativePath);
            return _fileSystem.RestoreContentAsync(buildFileFullPath, originalContent, _logger, _cancellationToken.ScanCombinedCancellationToken);
        }

        /// <summary>
        /// Fixes the injected target's name and the report directory; the relative path
        /// ./ivyReports goes into the todir attribute unchanged.
        /// </summary>
        public Task PrepareBuildFile(string workingDirectory, string buildFileRelativeFilePath, string manifestFileRelativeFilePath)
        {
            return GenerateBuildFile(workingDirectory, buildFileRelativeFilePath, manifestFileRelativeFilePath, ReportGenerationTargetName,
                $"./{IvyReportFilesDir}");
        }

        /// <summary>
        /// Reads build.xml a second time only so that ChangeBuildFile can restore it if its own
        /// edit fails; this copy is separate from the one the caller keeps.
        /// </summary>
        private async Task GenerateBuildFile(string workingDirectory, string buildFileRelativeFilePath, string manifestFileRelativeFilePath,
            string reportTargetName, string ivyReportsFileDir)
        {
            var buildFileFullPath = _fileSystem.Path.Combine(workingDirectory, buildFileRelativeFilePath);
            var manifestFileFullPath = _fileSystem.Path.Combine(workingDirectory, manifestFileRelativeFilePath);

            //save the original build file for later retrieval
            var buildFileOriginalContent = await GetBuildFileOriginalContent(workingDirectory, buildFileRelativeFilePath).ConfigureAwait(false);

            //fetch all configurations from the ivy file
            var configurations = FetchConfigurationsFromIvyFile(manifestFileFullPath);

            await ChangeBuildFile(buildFileFullPath, buildFileOriginalContent, configurations, reportTargetName, ivyReportsFileDir)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Creates the folder only when it is missing; in both cases the path is wrapped in a
        /// DisposableFolder and returned, so the caller's using covers both.
        /// </summary>
        public DisposableFolder CreateIvyReportsDisposableFolder(string ivyReportsFolderDir)
        {
            var folder = new DisposableFolder(ivyReportsFolderDir, _logger, _operatingSystemProvider, _fileSystem);
            if (!_fileSystem.Directory.Exists(ivyReportsFolderDir))
            {
                folder.Create();
            }

            return folder;
        }


        /// <summary>
        /// Collects the name attribute of each conf element under each configurations element
        /// anywhere below the root, in document order, joined with commas:
        /// &lt;configurations&gt;&lt;conf name="compile"/&gt;&lt;conf
        /// name="test"/&gt;&lt;/configurations&gt; gives "compile,test". With no configurations
        /// element, or no root, the result is "default"; a configurations element without conf
        /// children gives an empty string, and a conf without a name adds an empty entry. Any read
        /// or parse error is rethrown as InstallDependenciesFailureException.
        /// </summary>
        private string FetchConfigurationsFromIvyFile(string manifestFileFullPath)
        {
            try
            {
                var fileContentString =
                    _fileSystem.ReadFile(manifestFileFullPath, _logger);

                var doc = new XmlDocument();
                doc.LoadXml(fileContentString);
                var root = doc.DocumentElement;
                var configurations = "default";
                if (root != null)
                {
                    var configurationsNodeList = root.GetElementsByTagName("configurations");
                    if (configurationsNodeList.Count > 0)
                    {
                        var configurationNodeList = new List<string>();
                        foreach (var item in configurationsNodeList)
                        {
                            var element = (XmlElement)item;
                            var conf = element.GetElementsByTagName("conf");
                            configurationNodeList.AddRange(from XmlElement childItem in conf select childItem.Attributes["name"]?.InnerText);
                        }

                        configurations = string.Join(',', configurationNodeList.ToArray());
                        _logger.Debug("Found Ivy configurations: " + configurations);
                        return configurations;
                    }
                }

                _logger.Debug("Found Ivy configurations: " + configurations);
                return configurations;
            }
            catch (Exception e)
            {
                throw new InstallDependenciesFailureException("Error fetching Ivy configurations",
                    ResolvingModuleType.IVY, string.Empty, "Error fetching Ivy configurations", e.ToString());
            }
        }

        /// <summary>
        /// Places the new target directly after the last target element found anywhere in the
        /// document, as its sibling, or as the root's last child when there is none. The whole
        /// document is then written back from OuterXml, so the original whitespace and formatting
        /// are not kept. With no root nothing is written; any failure restores the given original
        /// content first and then throws InstallDependenciesFailureException.
        /// </summary>
        private async Task ChangeBuildFile(string buildFileFullPath, string buildFileOriginalContent, string ivyConfigurations,
            string reportTargetName, string ivyReportsFileDir)
        {
            try
            {
                var fileContentString = await _fileSystem.ReadFileAsync(buildFileFullPath, _logger, _cancellationToken.ScanCombinedCancellationToken)
                    .ConfigureAwait(false);
                var doc = new XmlDocument();
                doc.LoadXml(fileContentString);
                var root = doc.DocumentElement;
                if (root == null)
                {
                    return;
                }

                var newTargetNode = CreateIvyTargetNode(doc, ivyConfigurations, reportTargetName, ivyReportsFileDir);
                var targetNodeList = root.GetElementsByTagName("target");
                if (targetNodeList.Count > 0)
                {
                    var lastTargetNode = targetNodeList.Item(targetNodeList.Count - 1);
                    if (lastTargetNode != null)
                    {
                        lastTargetNode.ParentNode?.InsertAfter(newTargetNode, lastTargetNode);
                    }
                }
                else
                {
                    // When the root has no children LastChild is null, and InsertAfter with a null
                    // reference puts the node first, which is then its only position.
                    var lastNode = root.LastChild;
                    root.InsertAfter(newTargetNode, lastNode);
                }

                fileContentString = doc.OuterXml;
                // Resolves the combined path to an absolute path before writing.
                var file = _fileSystem.FileInfo.New(buildFileFullPath);
                await _fileSystem.WriteFileAsync(file.FullName, fileContentString, _cancellationToken.ScanCombinedCancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                await _fileSystem.RestoreContentAsync(buildFileFullPath, buildFileOriginalContent, _logger, _cancellationToken.ScanCombinedCancellationToken)
                    .ConfigureAwait(false);
                throw new InstallDependenciesFailureException("Error changing build.xml file",
                    ResolvingModuleType.IVY, string.Empty, "Error changing build.xml file", e.ToString());
            }
        }

        /// <summary>
        /// Builds &lt;target name="..." description="Generate Ivy report files"&gt; with
        /// ivy:resolve followed by ivy:report; resolve is placed first so the report task works on
        /// a completed resolution.
        /// </summary>
        private static XmlNode CreateIvyTargetNode(XmlDocument doc, string ivyConfigurations, string reportTargetName, string ivyReportsFileDir)
        {
            var reportNode = CreateIvyReportNode(doc, ivyConfigurations, ivyReportsFileDir);

            var target = doc.CreateElement("target");

            var targetAttrName = doc.CreateAttribute("name");
            targetAttrName.Value = reportTargetName;

            var targetAttrDescription = doc.CreateAttribute("description");
            targetAttrDescription.Value = "Generate Ivy report files";

            target.Attributes.Append(targetAttrName);
            target.Attributes.Append(targetAttrDescription);

            // Ant loads the Ivy tasks from this antlib namespace URI; on serialization the ivy
            // prefix gets an xmlns declaration on the element.
            var columnResolve = doc.CreateElement("ivy", "resolve", "antlib:org.apache.ivy.ant");

            target.AppendChild(columnResolve);
            target.AppendChild(reportNode);
            return target;
        }

        /// <summary>
        /// Asks for XML output only, with graph and xsl off, for the comma-joined configurations,
        /// so the reports in todir are XML files.
        /// </summary>
        private static XmlNode CreateIvyReportNode(XmlDocument doc, string ivyConfigurations, string ivyReportsFileDir)
        {
            var report = doc.CreateElement("ivy", "report", "antlib:org.apache.ivy.ant");

            //set attributes
            var graphAttr = doc.CreateAttribute("graph");
            graphAttr.Value = "false";

            var xslAttr = doc.CreateAttribute("xsl");
            xslAttr.Value = "false";

            var xmlAttr = doc.CreateAttribute("xml");
            xmlAttr.Value = "true";

            var confAttr = doc.CreateAttribute("conf");
            confAttr.Value = ivyConfigurations;

            var todirAttr = doc.CreateAttribute("todir");
            todirAttr.Value = ivyReportsFileDir;

            //append attributes
            report.Attributes.Append(graphAttr);
            report.Attributes.Append(xslAttr);
            report.Attributes.Append(xmlAttr);
            report.Attributes.Append(confAttr);
            report.Attributes.Append(todirAttr);
            return report;
        }
    }
}
