/*
 * Exception type that carries only a message; no constructor takes an inner exception.
 */
using System;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement
{
    [PublicAPI]
    public sealed class UserManagementException : Exception
    {
        public UserManagementException(string message)
            : base(message)
        {
        }
    }
}
