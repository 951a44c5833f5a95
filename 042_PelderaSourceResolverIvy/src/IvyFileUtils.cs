/*
 * Reads, temporarily rewrites and restores Ant build files so that Ivy writes XML dependency
 * reports, and prepares the folder those reports go into. PrepareBuildFile reads the configuration
 * names from ivy.xml, builds a target holding an ivy:resolve and an ivy:report for them, and
 * inserts it after the last target in the build file. Callers capture the original build content
 * with GetBuildFileOriginalContent before preparing and pass it to RestoreBuildFile afterwards.
 * ChangeBuildFile also puts that content back if editing fails. Read and XML errors surface as
 * InstallDependenciesFailureException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Ivy;

public sealed class IvyFileUtils : IIvyFileUtils
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IUserContext _userContext;
    private readonly IPermissionsManager _permissionsManager;
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public IvyFileUtils(
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IUserContextProvider userContextProvider,
        IPermissionsManager permissionsManager,
        IOperatingSystemProvider operatingSystemProvider)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _userContext = userContextProvider.GetUserContext();
        _permissionsManager = permissionsManager;
        _operatingSystemProvider = operatingSystemProvider;
    }

    public string GetBuildFileOriginalContent(string workingDirectory, string buildFileRelativeFilePath)
    {
        var buildFileFullPath = Path.Combine(workingDirectory, buildFileRelativeFilePath);
        var buildFileOriginalContent = _fileSystem.ReadFile(buildFileFullPath);
        return buildFileOriginalContent;
    }

    public void RestoreBuildFile(string baseDirectory, string buildFileRelativePath, string originalContent)
    {
        var buildFileFullPath = Path.Combine(baseDirectory, buildFileRelativePath);
        // Writes the captured text back unchanged, which also undoes the formatting changes caused
        // when ChangeBuildFile re-serializes the XML.
        _fileSystem.RestoreContent(buildFileFullPath, originalContent);
    }

    public void PrepareBuildFile(string workingDirectory, string buildFileRelativeFilePath, string manifestFileRelativeFilePath)
    {
        // The target name and the './ivyReports' directory are fixed here; the resolver's default
        // report path also ends in an 'ivyReports' folder.
        GenerateBuildFile(workingDirectory, buildFileRelativeFilePath, manifestFileRelativeFilePath, "generateIvyReportsForDependencyScan", "./ivyReports");
    }

    private void GenerateBuildFile(string workingDirectory, string buildFileRelativeFilePath, string manifestFileRelativeFilePath, string reportTargetName, string ivyReportsFileDir)
    {
        var buildFileFullPath = Path.Combine(workingDirectory, buildFileRelativeFilePath);
        var ivyFileFullPath = Path.Combine(workingDirectory, manifestFileRelativeFilePath);
        // Read before editing so ChangeBuildFile can put it back if parsing or writing fails.
        var buildFileOriginalContent = GetBuildFileOriginalContent(workingDirectory, buildFileRelativeFilePath);
        var ivyConfigurations = FetchConfigurationsFromIvyFile(ivyFileFullPath);

        ChangeBuildFile(buildFileFullPath, buildFileOriginalContent, ivyConfigurations, reportTargetName, ivyReportsFileDir);
    }

    public DisposableFolder CreateIvyReportsDisposableFolder(string ivyReportsFolderDir)
    {
        // The folder is created only when missing, but exclusive permissions for the current user
        // context are assigned in both cases, so an existing folder receives them too.
        var disposableFolder = new DisposableFolder(ivyReportsFolderDir, _logger, _operatingSystemProvider);

        if (!_fileSystem.DirectoryExists(ivyReportsFolderDir))
        {
            disposableFolder.Create();
        }

        _permissionsManager.AssignExclusivePermissions(ivyReportsFolderDir, _userContext);
        return disposableFolder;
    }

    private string FetchConfigurationsFromIvyFile(string manifestFileFullPath)
    {
        try
        {
            var manifestFileContent = _fileSystem.ReadFile(manifestFileFullPath);

            var doc = new XmlDocument();
            doc.LoadXml(manifestFileContent);
            var mainElement = doc.DocumentElement;

            // 'default' is kept when the document has no root element or no configurations
            // element.
            var ivyConfigurations = "default";

            if (mainElement != null)
            {
                // GetElementsByTagName searches all descendants, so configurations elements at any
                // depth are collected, and so are the conf elements at any depth beneath each one.
                var configurationElements = mainElement.GetElementsByTagName("configurations");

                if (configurationElements.Count > 0)
                {
                    var confElements = new List<string>();

                    foreach (XmlElement configurationElement in configurationElements)
                    {
                        foreach (XmlElement confElement in configurationElement.GetElementsByTagName("conf"))
                        {
                            // A conf without a name attribute adds null, which string.Join writes
                            // as an empty entry, e.g. 'compile,,test'.
                            confElements.Add(confElement.Attributes["name"]?.InnerText);
                        }
                    }

                    // Example: confs 'compile' and 'test' give 'compile,test'. A configurations
                    // element with no conf children gives an empty string, not 'default'.
                    ivyConfigurations = string.Join(',', confElements.ToArray());

                    _logger.Debug("Found Ivy configurations: " + ivyConfigurations);
                    return ivyConfigurations;
                }
            }

            _logger.Debug("Found Ivy configurations: " + ivyConfigurations);
            return ivyConfigurations;
        }
        catch (Exception exception)
        {
            // Any read or parse error is wrapped with the full exception text as detail.
            throw new InstallDependenciesFailureException("Error fetching Ivy configurations", ResolvingModuleType.Ivy, string.Empty, "Error fetching Ivy configurations", exception.ToString());
        }
    }

    private void ChangeBuildFile(string buildFileFullPath, string buildFileOriginalContent, string ivyConfigurations, string reportTargetName, string ivyReportsFileDir)
    {
        try
        {
            // The file is read again instead of using the passed original content, which is kept
            // only for rollback.
            var buildFileContent = _fileSystem.ReadFile(buildFileFullPath);

            var doc = new XmlDocument();
            doc.LoadXml(buildFileContent);
            var mainElement = doc.DocumentElement;

            if (mainElement == null)
            {
                return;
            }

            var targetElements = mainElement.GetElementsByTagName("target");

            if (targetElements.Count > 0)
            {
                // The new target goes after the last target in document order, under that target's
                // own parent, so it lands in the same container as the last target.
                var lastTargetElement = targetElements.Item(targetElements.Count - 1);
                var ivyTargetNode = CreateIvyTargetNode(doc, ivyConfigurations, reportTargetName, ivyReportsFileDir);
                if (lastTargetElement != null && lastTargetElement.ParentNode != null)
                {
                    lastTargetElement.ParentNode.InsertAfter(ivyTargetNode, lastTargetElement);
                }
            }

            // Even with no target elements the document is re-serialized and written. XmlDocument
            // does not preserve insignificant whitespace by default, so formatting can change.
            buildFileContent = doc.OuterXml;

            var buildFileInfo = new FileInfo(buildFileFullPath);
            _fileSystem.WriteFile(buildFileInfo.FullName, buildFileContent);
        }
        catch (Exception exception)
        {
            // The original text is restored before the wrapped exception is thrown, so a failed
            // edit leaves the build file as it was.
            _fileSystem.RestoreContent(buildFileFullPath, buildFileOriginalContent);
            throw new InstallDependenciesFailureException("Error changing build.xml file", ResolvingModuleType.Ivy, string.Empty, "Error changing build.xml file", exception.ToString());
        }
    }

    /// <summary>
    /// Produces a target element with name and description, holding an empty ivy:resolve followed
    /// by the ivy:report element. The report node is built first but appended last.
    /// </summary>
    private static XmlNode CreateIvyTargetNode(XmlDocument doc, string ivyConfigurations, string reportTargetName, string ivyReportsFileDir)
    {
        var ivyReportNode = CreateIvyReportNode(doc, ivyConfigurations, ivyReportsFileDir);

        //<target name="generateIvyReportsForDependencyScan" description="Generate Ivy report files">
        var newTargetElement = doc.CreateElement("target");
        var nameAttribute = doc.CreateAttribute("name");
        nameAttribute.Value = reportTargetName;
        var descriptionAttribute = doc.CreateAttribute("description");
        descriptionAttribute.Value = "Generate Ivy report files";
        newTargetElement.Attributes.Append(nameAttribute);
        newTargetElement.Attributes.Append(descriptionAttribute);
        //  <ivy:resolve />
        var resolveIvyElement = doc.CreateElement("ivy", "resolve", "antlib:org.apache.ivy.ant");
        newTargetElement.AppendChild(resolveIvyElement);

        //    <ivy:report graph="false" conf="default" xsl="false" xml="true" todir="./ivyReports" />
        newTargetElement.AppendChild(ivyReportNode);

        //</target>

        return newTargetElement;
    }

    /// <summary>
    /// Requests XML output only, with graph and xsl off, for the comma-separated configurations,
    /// written to ivyReportsFileDir.
    /// </summary>
    private static XmlNode CreateIvyReportNode(XmlDocument doc, string ivyConfigurations, string ivyReportsFileDir)
    {
        var newElement = doc.CreateElement("ivy", "report", "antlib:org.apache.ivy.ant");

        var graphAttribute = doc.CreateAttribute("graph");
        graphAttribute.Value = "false";

        var xslAttribute = doc.CreateAttribute("xsl");
        xslAttribute.Value = "false";

        var xmlAttribute = doc.CreateAttribute("xml");
        xmlAttribute.Value = "true";

        var confAttribute = doc.CreateAttribute("conf");
        confAttribute.Value = ivyConfigurations;

        var todirAttribute = doc.CreateAttribute("todir");
        todirAttribute.Value = ivyReportsFileDir;

        newElement.Attributes.Append(graphAttribute);
        newElement.Attributes.Append(xslAttribute);
        newElement.Attributes.Append(xmlAttribute);
        newElement.Attributes.Append(confAttribute);
        newElement.Attributes.Append(todirAttribute);

        return newElement;
    }
}
