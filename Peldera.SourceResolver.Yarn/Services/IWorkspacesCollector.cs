/*
 * Contract for finding the workspace manifests that a root package.json declares, returned as a
 * set of located files.
 */
using System.Collections.Generic;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace Peldera.SourceResolver.Yarn.Services;

public interface IWorkspacesCollector
{
    IReadOnlySet<WorkspaceFile> CollectWorkspacesFiles(
        string workingDirectory,
        string currentDirectory,
        string originalFileContent);
}
