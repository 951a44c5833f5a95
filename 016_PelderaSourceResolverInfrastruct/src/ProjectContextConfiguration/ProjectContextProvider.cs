/*
 * Keeps the current project context in an AsyncLocal, so code running in the same async flow reads
 * the value that was set before it. ResetProjectContext casts the context to ProjectContext,
 * disposes it, then clears it; any other IProjectContext fails the cast.
 */
using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

public sealed class ProjectContextProvider : IProjectContextProvider
{
    private readonly AsyncLocal<IProjectContext> _projectContext;

    public ProjectContextProvider()
    {
        _projectContext = new AsyncLocal<IProjectContext>();
    }

    public void SetProjectContext(IProjectContext projectContext)
    {
        _projectContext.Value = projectContext;
    }

    public IProjectContext GetProjectContext()
    {
        return _projectContext.Value!;
    }

    public void ResetProjectContext()
    {
        if (_projectContext.Value == null)
        {
            return;
        }

        ((ProjectContext)_projectContext.Value).Dispose();
        _projectContext.Value = null!;
    }
}
