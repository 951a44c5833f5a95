/*
 * Implements the permissions manager as a no-op. AssignExclusivePermissions ignores the path and
 * user context and returns an already completed task, so awaiting it finishes at once.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement
{
    [PublicAPI]
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Empty implementation")]
    public sealed class EmptyPermissionsManager : IPermissionsManager
    {
        public Task AssignExclusivePermissions(string path, IUserContext userContext)
        {
            return Task.CompletedTask;
        }
    }
}
