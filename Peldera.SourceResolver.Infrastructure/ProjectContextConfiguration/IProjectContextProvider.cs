/*
 * Stores the current project context behind set, get and reset calls.
 */
namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

public interface IProjectContextProvider
{
    void SetProjectContext(IProjectContext projectContext);
    IProjectContext GetProjectContext();
    void ResetProjectContext();
}
