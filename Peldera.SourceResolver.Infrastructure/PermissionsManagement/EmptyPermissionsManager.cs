using System.Diagnostics.CodeAnalysis;

using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement;

/// <summary>
/// For compatibility with the Linux manager that manages permissions on Linux OS.
/// On Windows machines this operation does not bring any value, therefore it is bypassed.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class EmptyPermissionsManager : IPermissionsManager
{
    public Task AssignExclusivePermissions(string path, IUserContext userContext)
    {
        return Task.CompletedTask;
    }
}
