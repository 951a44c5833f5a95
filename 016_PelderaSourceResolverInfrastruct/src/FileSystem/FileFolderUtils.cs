using System.IO;

namespace Peldera.SourceResolver.Infrastructure.FileSystem;

public static class FileFolderUtils
{
    /// <summary>
    /// Determines whether a file with the specified name exists in the same folder as the provided file path.
    /// </summary>
    /// <param name="file1FullPath">The full path of the first file.</param>
    /// <param name="file2Name">The name of the second file.</param>
    /// <returns><c>true</c> if the second file exists in the same folder as the first file; otherwise, <c>false</c>.</returns>
    public static bool DoesFileExistInSameFolder(string file1FullPath, string file2Name) =>
        File.Exists(Path.Combine(Path.GetDirectoryName(file1FullPath) ?? string.Empty, file2Name));
}
