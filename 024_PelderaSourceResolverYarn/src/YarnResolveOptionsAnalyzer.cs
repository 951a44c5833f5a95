/*
 * Builds one resolve configuration for each Yarn project root found among the scanned files.
 * Candidates are yarn.lock files that have a package.json beside them. These are processed from
 * the shortest path, so an outer project can collect its workspaces first. Each project's
 * workspace files are then marked as ignored, and any yarn.lock inside those workspaces is dropped
 * from the candidates, so nested workspaces are not resolved a second time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.Services;

namespace Peldera.SourceResolver.Yarn
{
    public sealed class YarnResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IWorkspacesCollector _workspacesCollector;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;   

        public YarnResolveOptionsAnalyzer(IWorkspacesCollector workspacesCollector, IFileSystem fileSystem, IExtendedLogger logger)
        {
            _workspacesCollector = workspacesCollector;
            _fileSystem = fileSystem;
            _logger = logger;
        }
        
        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
            // Sorting by length puts "a/yarn.lock" (11 characters) before "a/b/yarn.lock" (13), so
            // parents are usually handled before their children.
            var yarnLocks = relativeFilePaths.Where(s => ValidYarnLock(baseDirectory, s)).OrderBy(p => p.Length).ToList();
            while (yarnLocks.Any())
            {
                var yarnLock = yarnLocks.First();
                IDictionary<string, string> workspaces = new Dictionary<string, string>();
                try
                {
                    var currentPath = Path.GetDirectoryName(yarnLock) ?? string.Empty;
                    var workingDirectory = Path.Combine(baseDirectory, currentPath);
                    var packageManagerFile = Path.Combine(workingDirectory, "package.json");
                    var content = await _fileSystem.ReadFileAsync(packageManagerFile);
                    // Reads the root package.json and collects its workspaces, keyed by path.
                    workspaces = _workspacesCollector.CollectWorkspacesFiles(workingDirectory, currentPath, content);

                    var resolveOptions = new YarnResolveOptions(workspaces);

                    // Workspace files are excluded from separate scanning because they are
                    // resolved as part of this root.
                    dependencyResolutionConfiguration.IgnoreFiles.AddRange(workspaces.Keys);
                    
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(yarnLock, resolveOptions);
                }
                catch (Exception e)
                {
                    // A failure skips this candidate; the loop goes on with the others.
                    _logger.Error("Unexpected error in YarnDependencyResolver due to: " + e.Message, e);
                }
                finally
                {
                    // Removing the current entry in the finally block makes the loop progress even
                    // when an exception occurs. After a failure the workspace dictionary is still
                    // empty, so nested lock files stay as candidates.
                    yarnLocks.Remove(yarnLock);
                    foreach (var (workspaceKey, _) in workspaces)
                    {
                        var workspaceDirectory = Path.GetDirectoryName(workspaceKey) ?? string.Empty;
                        var workspaceYarnLock = Path.Combine(workspaceDirectory, "yarn.lock");
                        // Removal uses exact string equality, so only a candidate written in the
                        // same form as the workspace-derived path is dropped.
                        yarnLocks.RemoveAll(s => workspaceYarnLock.Equals(s));
                    }
                }
            }
            return dependencyResolutionConfiguration;
        }
        
        private bool ValidYarnLock(string baseDirectory, string path)
        {
            // The file name is compared case-insensitively, and the package.json check is made
            // relative to the base directory.
            return Path.GetFileName(path).EqualsIgnoreCase("yarn.lock")
                && _fileSystem.FileExists(Path.Combine(baseDirectory, Path.GetDirectoryName(path) ?? string.Empty, "package.json"));
        }
    }
}
