/*
 * Exposes one shared instance that returns host temp file paths through Path.GetTempFileName,
 * which creates each file.
 */
using System.IO;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

public sealed class DefaultUserFileSystem : IUserFileSystem
{
    private DefaultUserFileSystem()
    {
    }

    public string GetTempFilePath()
    {
        return Path.GetTempFileName();
    }
    
    public static readonly IUserFileSystem Instance = new DefaultUserFileSystem();
}
