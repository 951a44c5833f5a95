/*
 * Exception type that carries only a message and adds no other data.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement;

[ExcludeFromCodeCoverage]
public sealed class UserManagementException : Exception
{
    public UserManagementException(string message) : base(message)
    { }
}
