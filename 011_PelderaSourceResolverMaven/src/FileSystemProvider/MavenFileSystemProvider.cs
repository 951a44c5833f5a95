/*
 * Builds the tree output path by joining a working directory with the fixed output file name.
 */
using System.IO;

namespace Peldera.SourceResolver.Maven.FileSystemProvider;

internal sealed class MavenFileSystemProvider : IMavenFileSystemProvider
{
    public string GetOutputFile(string workingDirectory) =>
        Path.Combine(workingDirectory, Constants.MavenDependencyTreeOutputFile);
}
