/*
 * Hands out temp file paths through one shared instance that holds no state.
 */
using System.IO;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public sealed class DefaultUserFileSystem : IUserFileSystem
    {
        public static readonly IUserFileSystem Instance = new DefaultUserFileSystem();

        private DefaultUserFileSystem() { }

        /// <summary>
        /// Path.GetTempFileName also creates an empty file at the returned path.
        /// </summary>
        public string GetTempFilePath() { return Path.GetTempFileName(); }
    }
}
