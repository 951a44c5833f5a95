/*
 * Permissions manager that does nothing: AssignExclusivePermissions ignores its path and user
 * context and returns a completed task. A message-only exception type sits alongside it.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement;

public sealed class EmptyPermissionsManager : IPermissionsManager
{
    public Task AssignExclusivePermissions(string path, IUserContext userContext)
    {
        return Task.CompletedTask;
    }
}

public sealed class UserManagementException : Exception
{
    public UserManagementException(string message) : base(message) { }
}
