using Peldera.SourceResolver.Infrastructure.CommandLine;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

public interface IUserContext : ICommandExecutionInterceptor, IUserFileSystem
{
    /// <summary>
    /// UserId the scan will use to execute and write files
    /// </summary>
    public UInt16 UserId { get; }

    /// <summary>
    /// GroupId the scan will use to execute and write files
    /// </summary>
    public UInt16 GroupId { get; }

    /// <summary>
    /// Username for the scan user
    /// </summary>
    public string Username { get; }

    /// <summary>
    /// The local file path to the user's home directory.
    /// This path is NOT guaranteed to exist on the file system.
    /// </summary>
    /// <returns>The local file path s a string</returns>
    string GetUserFilePath();

    /// <summary>
    /// The local file path to the user's temp directory.
    /// This path is NOT guaranteed to exist on the file system.
    /// </summary>
    /// <returns>The local file path s a string</returns>
    string GetUserTempPath();
}
