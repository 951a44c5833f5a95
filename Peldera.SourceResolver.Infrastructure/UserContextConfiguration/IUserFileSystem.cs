namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

public interface IUserFileSystem
{

    /// <summary>
    /// Returns a full path to a temporary file following the scheme: {user dir}/{tmp}/tmp{randome characters}
    /// </summary>
    /// <returns>returns a full path to a temporary file</returns>
    string GetTempFilePath();

    /// <summary>
    /// Returns a file path with a random name
    /// </summary>
    /// <returns>a file path with a random name</returns>
    string GetRandomFileName();
}
