/*
 * Grants the given user context exclusive permissions on a path, asynchronously.
 */
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement
{
    public interface IPermissionsManager
    {
        Task AssignExclusivePermissions(string path, IUserContext userContext);
    }
}
