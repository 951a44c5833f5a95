/*
 * Declares one file enumeration call that takes a path and a search pattern.
 */
namespace ScaResolver.Utils;

public interface IFileSystem
{
    IEnumerable<string> EnumerateFiles(string path, string searchPattern);
}
