namespace Peldera.SourceResolver.Maven.FileSystemProvider
{
    /// <summary>
    /// Defines methods for managing Maven file system operations.
    /// </summary>
    internal interface IMavenFileSystemProvider
    {
        /// <summary>
        /// Retrieves the path to the output file.
        /// </summary>
        /// <param name="workingDirectory">The repository root directory.</param>
        /// <returns>The path to the dependency tree output file.</returns>
        string GetOutputFile(string workingDirectory);
    }
}
