/*
 * Keeps the current user context in an AsyncLocal, so each async flow sees the value set in it or
 * in the flow that started it, and null if none was set.
 */
using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

public sealed class UserContextProvider : IUserContextProvider
{
    private readonly AsyncLocal<IUserContext> _userContext;

    public UserContextProvider()
    {
        _userContext = new AsyncLocal<IUserContext>();
    }

    public void SetUserContext(IUserContext userContext)
    {
        _userContext.Value = userContext;
    }

    public IUserContext GetUserContext()
    {
        return _userContext.Value;
    }
}
