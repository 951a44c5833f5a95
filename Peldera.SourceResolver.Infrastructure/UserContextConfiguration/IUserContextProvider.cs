/*
 * Stores the current user context behind set, get and reset calls.
 */
namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

public interface IUserContextProvider
{
    void SetUserContext(IUserContext userContext);
    IUserContext GetUserContext();
    void ResetUserContext();
}
