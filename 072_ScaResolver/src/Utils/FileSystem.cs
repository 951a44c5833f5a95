/*
 * Lists the files in one directory that match a search pattern, and gives an empty sequence when
 * the directory is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScaResolver.Utils;

public class FileSystem : IFileSystem
{
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
    {
        if (!Directory.Exists(path)) return Enumerable.Empty<string>();

        var files = Directory.EnumerateFiles(path, searchPattern);
        return files;
    }
}
