/*
 * Checks whether a file with the given name sits in the same directory as another file's full
 * path.
 */
namespace Peldera.SourceResolver.Infrastructure.FileSystem;

public static class FileFolderUtils
{
    public static bool DoesFileExistInSameFolder(string file1FullPath, string file2Name)
        => File.Exists(Path.Combine(Path.GetDirectoryName(file1FullPath) ?? string.Empty, file2Name));
}
