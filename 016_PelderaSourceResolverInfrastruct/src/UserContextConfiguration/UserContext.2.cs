/*
 * Describes the user a command runs as. Every IUserContext is also a command execution interceptor
 * and a temp-file provider, and IUserContextProvider stores and returns the current one.
 */
using Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.Utils;
using System.Security.Principal;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public interface IUserFileSystem
    {
        string GetTempFilePath();
    }

    public interface IUserContext : ICommandExecutionInterceptor, IUserFileSystem
    {
        /// <summary>
        /// A ushort limits the id to 0 through 65535.
        /// </summary>
        ushort UserId { get; }
        string Username { get; }
        string GetUserFilePath();
        string GetUserTempPath();
    }

    public interface IUserContextProvider
    {
        void SetUserContext(IUserContext userContext);
        IUserContext GetUserContext();
    }
}
