/*
 * Keeps the current IUserContext per asynchronous flow through AsyncLocal. A context set in one
 * flow is visible there and in tasks it starts afterwards, but not in unrelated flows.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

[ExcludeFromCodeCoverage]
public sealed class UserContextProvider : IUserContextProvider
{
    private readonly AsyncLocal<IUserContext?> _userContext;

    public UserContextProvider()
    {
        _userContext = new AsyncLocal<IUserContext?>();
    }

    public void SetUserContext(IUserContext userContext)
    {
        _userContext.Value = userContext;
    }

    public IUserContext GetUserContext()
    {
        // Returns null when no context was set in this flow or after a reset.
        return _userContext.Value;
    }

    public void ResetUserContext()
    {
        // Clearing affects only the current flow; an already empty value is left as is.
        if (_userContext.Value == null)
        {
            return;
        }

        _userContext.Value = null;
    }
}
