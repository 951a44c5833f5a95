/*
 * Lists files matching a pattern in one directory, without recursion.
 */
namespace ScaResolver.Utils;

public class FileSystem: IFileSystem
{
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
    {
        // A missing directory yields an empty sequence instead of an exception.
        return Directory.Exists(path)
            ? Directory.EnumerateFiles(path, searchPattern)
            : Enumerable.Empty<string>();
    }
}
