/*
 * Finds the workspace package.json files that a root manifest declares. A regex pulls the
 * workspaces array out of the raw manifest text, and each entry becomes a glob ending in
 * /package.json. Each glob runs against the working directory. Every match that exists and has
 * content is read and added to the shared result set as a WorkspaceFile.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DirectoryInfo = System.IO.DirectoryInfo;
using IFileSystem = System.IO.Abstractions.IFileSystem;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.Yarn.Services;

public sealed class WorkspacesCollector : IWorkspacesCollector
{
    /// <summary>
    /// Captures everything between "workspaces": [ and the first closing bracket; only the array
    /// form of the field is matched.
    /// </summary>
    private const string WorkspacesRegex = "\"workspaces\"\\s*:\\s*\\[(?<workspaces>[^\\]]*)]";

    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public WorkspacesCollector(IExtendedLogger logger, IFileSystem fileSystem, IOperatingSystemProvider operatingSystemProvider)
    {
        _fileSystem = fileSystem;
        _operatingSystemProvider = operatingSystemProvider;
        _logger = logger;
    }

    public IReadOnlySet<WorkspaceFile> CollectWorkspacesFiles(string workingDirectory, string currentDirectory, string originalFileContent)
    {
        var workspacesPackages = new HashSet<WorkspaceFile>();

        var workspaces = GetWorkspaces(originalFileContent);
        // All globs are evaluated relative to the directory that holds the root manifest.
        var packagePathInfo = new DirectoryInfoWrapper(new DirectoryInfo(workingDirectory));

        foreach (var workspace in workspaces)
        {
            var workspacePattern = GetWorkspacePattern(workspace);

            var matcher = new Matcher();
            matcher.AddInclude(workspacePattern);
            var results = matcher.Execute(packagePathInfo);

            // A pattern with no matches is logged and skipped; the remaining patterns still run.
            if (!results.HasMatches)
            {
                _logger.Warning($"Could not find workspace: {workspace}");
                continue;
            }

            GetWorkspacesPackageJson(workingDirectory, currentDirectory, results.Files, workspacesPackages);
        }

        return workspacesPackages;
    }

    private void GetWorkspacesPackageJson(
        string workingDirectory,
        string currentDirectory,
        IEnumerable<FilePatternMatch> matchedFiles,
        ISet<WorkspaceFile> workspacesFiles)
    {
        foreach (var matchedFile in matchedFiles)
        {
            // A match equal to the root manifest itself is skipped so the manifest does not list
            // itself as its own workspace.
            if (matchedFile.Path == "package.json")
            {
                _logger.Warning("The workspace is referencing the same manifest file.");
                continue;
            }

            var fullPath = _fileSystem.Path.Combine(workingDirectory, matchedFile.Path);

            if (!_fileSystem.File.Exists(fullPath))
            {
                continue;
            }

            var content = _fileSystem.ReadFile(fullPath, _logger);

            // Missing, unreadable or blank files are skipped without a warning.
            if (string.IsNullOrWhiteSpace(content))
            {
                continue;
            }

            // RelativePath joins the lock's directory, relative to the scan base, with the matched
            // path in host separators, e.g. "repo" and "packages/a/package.json" give
            // repo\packages\a\package.json on Windows.
            var osSpecificPath = _operatingSystemProvider.IsWindows() ? matchedFile.Path.Replace("/", "\\") : matchedFile.Path.Replace("\\", "/");
            var workspaceFile = new WorkspaceFile
            {
                RelativePath = _fileSystem.Path.Combine(currentDirectory, osSpecificPath),
                FullPath = _fileSystem.Path.Combine(workingDirectory, matchedFile.Path),
                OriginalContent = content
            };

            workspacesFiles.Add(workspaceFile);
        }
    }

    private static IEnumerable<string> GetWorkspaces(string originalFileContent)
    {
        var result = new List<string>();
        var match = Regex.Match(originalFileContent, WorkspacesRegex);

        if (!match.Success)
        {
            return result;
        }

        var workspaces = match.Groups["workspaces"]
            .Value
            .Replace("\"", string.Empty)
            .Split(',');

        result.AddRange(workspaces.Select(workspace => workspace.Trim()));

        return result;
    }

    private static string GetWorkspacePattern(string workspace)
    {
        workspace = workspace.Replace("\\\\", "/").TrimEnd('/').Trim();

        return $"{workspace}/package.json";
    }
}
