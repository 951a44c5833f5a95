/*
 * Asynchronously assigns exclusive permissions on a path for the user the given context describes.
 */
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement;

public interface IPermissionsManager
{
    Task AssignExclusivePermissions(string path, IUserContext userContext);
}
