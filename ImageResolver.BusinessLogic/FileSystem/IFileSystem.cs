/*
 * A file-access abstraction whose one implementation passes reads and writes straight to
 * System.IO.File, so code can be given another IFileSystem instead of touching the disk.
 */
namespace ImageResolver.BusinessLogic.FileSystem;

public interface IFileSystem
{
    string ReadFile(string path);
    Task<string> ReadFileAsync(string path);
    Task<string[]> ReadAllLinesAsync(string path);

    /// <summary>Writes the file, creating its folder when missing.</summary>
    Task WriteFileAsync(string path, string content);
}

public class LocalFileSystem : IFileSystem
{
    public string ReadFile(string path) => File.ReadAllText(path);

    public Task<string> ReadFileAsync(string path) => File.ReadAllTextAsync(path);

    public Task<string[]> ReadAllLinesAsync(string path) => File.ReadAllLinesAsync(path);

    public Task WriteFileAsync(string path, string content)
    {
        var directory = Path.GetDirectoryName(path);
        // A bare name like "out.json" has an empty directory part, so no folder is made and the
        // file is written relative to the current directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return File.WriteAllTextAsync(path, content);
    }
}
