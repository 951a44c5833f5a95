/*
 * Finds the package.json files of the yarn workspaces declared in a root manifest and returns
 * their contents keyed by path. The workspaces array is pulled from the raw manifest text with a
 * regular expression. Each entry is turned into a glob ending in package.json, and the glob is run
 * against the working directory. Matched files are read from the working directory but keyed under
 * the current directory, with separators normalized for the running operating system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace Peldera.SourceResolver.Yarn.Services
{
    public sealed class WorkspacesCollector : IWorkspacesCollector
    {
        private const string WorkspacesRegex = "\"workspaces\"\\s*:\\s*\\[(?<workspaces>[^\\]]*)]";
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IOperatingSystemProvider _operatingSystemProvider;

        public WorkspacesCollector(
            IExtendedLogger logger,
            IFileSystem fileSystem,
            IOperatingSystemProvider operatingSystemProvider)
        {
            _fileSystem = fileSystem;
            _operatingSystemProvider = operatingSystemProvider;
            _logger = logger;
        }

        public Dictionary<string, string> CollectWorkspacesFiles(
            string workingDirectory,
            string currentDirectory,
            string originalFileContent)
        {
            var workspaceFiles = new Dictionary<string, string>();

            var workspaces = GetWorkspaces(originalFileContent);
            var directoryWrapper = new DirectoryInfoWrapper(new DirectoryInfo(workingDirectory));

            // Each workspace entry gets its own Matcher. An entry with no matches is only logged
            // as a warning, and the remaining entries are still processed.
            foreach (var workspace in workspaces)
            {
                var workspacePattern = GetWorkspacePattern(workspace);
                var matcher = new Matcher();
                matcher.AddInclude(workspacePattern);
                var matchingResult = matcher.Execute(directoryWrapper);
                if (!matchingResult.HasMatches)
                {
                    _logger.Warning($"Could not find workspace: {workspace}");
                    continue;
                }

                GetWorkspacesPackageJson(workingDirectory, currentDirectory, matchingResult.Files, workspaceFiles);
            }

            return workspaceFiles;
        }

        private void GetWorkspacesPackageJson(
            string workingDirectory,
            string currentDirectory,
            IEnumerable<FilePatternMatch> matchedFiles,
            IDictionary<string, string> workspacesFiles)
        {
            foreach (var file in matchedFiles)
            {
                // Matcher paths are relative to the working directory, so they are joined to it
                // for reading. Files that are missing or whitespace-only are skipped.
                var filePath = Path.Combine(workingDirectory, file.Path);
                if (!_fileSystem.FileExists(filePath))
                {
                    continue;
                }

                var fileContent = _fileSystem.ReadFile(filePath);
                if (string.IsNullOrWhiteSpace(fileContent))
                {
                    continue;
                }

                // The key is built under the current directory instead, with separators matching
                // the operating system. A later match for the same key overwrites the earlier
                // content.
                var filePathInCurrentDirectory = _operatingSystemProvider.IsWindows() ?
                    file.Path.Replace("/", "\\") :
                    file.Path.Replace("\\", "/");
                workspacesFiles[Path.Combine(currentDirectory, filePathInCurrentDirectory)] = fileContent;
            }
        }

        private static IEnumerable<string> GetWorkspaces(string originalFileContent)
        {
            var workspacesPackages = new List<string>();
            var workspacesMatch = Regex.Match(originalFileContent, WorkspacesRegex);
            if (!workspacesMatch.Success)
            {
                return workspacesPackages;
            }

            var workspacesGroup = workspacesMatch.Groups["workspaces"].Value;
            var workspaces = workspacesGroup.Replace("\"", string.Empty).Split(',');
            workspacesPackages.AddRange(workspaces.Select(workspace => workspace.Trim()));
            return workspacesPackages;
        }

        private static string GetWorkspacePattern(string workspace)
        {
            workspace = workspace.Replace("\\\\", "/")
                .TrimEnd('/')
                .Trim();
            return $"{workspace}/package.json";
        }
    }
}
