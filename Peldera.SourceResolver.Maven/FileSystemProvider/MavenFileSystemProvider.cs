/*
 * Joins the working directory with dependency_tree.txt, the same name BuildArgs passes as
 * -DoutputFile.
 */
using System.IO;

namespace Peldera.SourceResolver.Maven.FileSystemProvider;

internal sealed class MavenFileSystemProvider : IMavenFileSystemProvider
{
    public string GetOutputFile(string workingDirectory) => Path.Combine(workingDirectory, "dependency_tree.txt");
}
