namespace Peldera.SourceResolver.Infrastructure.FileSystem;

/// <summary>
/// Declares the operations for accessing the file system
/// </summary>
public interface IFileSystem
{
    /// <summary>
    /// Reads the content of a file
    /// </summary>
    /// <param name="filePath">The path to the file</param>
    /// <returns>The content of the file</returns>
    string ReadFile(string filePath);

    /// <summary>
    /// Writes the content of a file
    /// </summary>
    /// <param name="filePath">The path to the file</param>
    /// <param name="fileContent">The content of the file</param>
    void WriteFile(string filePath, string fileContent);

    /// <summary>
    /// Asserts if a directory exists
    /// </summary>
    /// <param name="path">The path to the directory</param>
    /// <returns>True if the directory exists, otherwise is false</returns>
    bool DirectoryExists(string path);

    /// <summary>
    /// Gets the list of directories within a directory
    /// </summary>
    /// <param name="path">The path to the parent directory</param>
    /// <returns>A list of directories within the parent directory</returns>
    IEnumerable<string> GetDirectories(string path);

    /// <summary>
    /// Deletes all directories within a directory
    /// </summary>
    /// <param name="path">The parent directory path</param>
    /// <param name="recursive">Indicates if the deletion should be recursive</param>
    void DeleteSubDirectories(string path, bool recursive = false);

    /// <summary>
    /// Creates a directory
    /// </summary>
    /// <param name="path">The path to the directory</param>
    void CreateDirectory(string path);

    /// <summary>
    /// Creates a file
    /// </summary>
    /// <param name="pluginsFilePath">The path where the file will be created</param>
    void CreateFile(string pluginsFilePath);

    /// <summary>
    /// Asserts if a file exists
    /// </summary>
    /// <param name="path">The path to the file</param>
    /// <returns>True if the file exists, otherwise is false</returns>
    bool FileExists(string path);

    /// <summary>
    /// Deletes a file
    /// </summary>
    /// <param name="filePath">The path to the file to delete</param>
    void DeleteFile(string filePath);

    /// <summary>
    /// Moves a file to another location
    /// </summary>
    /// <param name="originFilePath">The origin path of the file to be moved</param>
    /// <param name="destFilePath">The destination path of the file to be moved</param>
    void MoveFile(string originFilePath, string destFilePath);

    /// <summary>
    /// Gets the size of the file
    /// </summary>
    /// <param name="filePath">The path to the file</param>
    /// <returns>A value representing the size of the file</returns>
    long FileSize(string filePath);

    /// <summary>
    /// Decompresses the file contained in the stream and stores it in a provided file path
    /// </summary>
    /// <param name="stream">The stream with the file to decompress</param>
    /// <param name="filePath">The path to where the decompressed file will be stored</param>
    Task DecompressStream(Stream stream, string filePath);

    /// <summary>
    /// Returns an enumerable collection of file names that meets the configuration specified in the parameters
    /// </summary>
    /// <param name="path">The path to be searched</param>
    /// <param name="searchPattern">The pattern to search</param>
    /// <param name="searchOptions">Specifies whether the search operation should include only the TopDirectoryOnly or subdirectories</param>
    /// <returns>Files that meets the specified configuration</returns>
    IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOptions);

    /// <summary>
    /// Restores the content of the provided path to the strings provided, in case there's no fileContent, removes the file
    /// </summary>
    /// <param name="filePath">The file path</param>
    /// <param name="fileContent">The content of the file to be restored</param>
    void RestoreContent(string filePath, string fileContent);

    /// <summary>
    /// Reads and returns the content of a specified file within a provided tar file path.
    /// </summary>
    /// <param name="tarPath">The .tar or .tar.gz file path.</param>
    /// <param name="relativeFilePath">The file path inside the .tar file to be returned.</param>
    /// <returns>The content of the file, empty if not found.</returns>
    string GetFileFromTar(string tarPath, string relativeFilePath);
    
    /// <summary>
    /// An async read that returns an empty string for a missing file.
    /// </summary>
    Task<string> ReadFileAsync(string filePath);

    /// <summary>
    /// Rejects empty content and replaces any existing file.
    /// </summary>
    Task WriteFileAsync(string filePath, string content);
    
    Task<IEnumerable<string>> ReadAllLinesAsync(string filePath);

    Task WriteLinesAsync(string filePath, IEnumerable<string> content);
    
    /// <summary>
    /// Rewrites the file as UTF-8 without a byte order mark.
    /// </summary>
    Task RemoveBomEncode(string filePath);
    
    /// <summary>
    /// Creates the destination directory and does not truncate an existing file.
    /// </summary>
    void CopyTo(Stream stream, string dstPath);
    
    /// <summary>
    /// Disposes the given stream after reading it.
    /// </summary>
    string ReadStream(Stream stream);
}
