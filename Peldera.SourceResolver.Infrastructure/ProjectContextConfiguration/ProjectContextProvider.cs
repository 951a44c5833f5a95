/*
 * Keeps the current project context in an AsyncLocal, so each async flow sees the context it set.
 */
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

    /// <summary>
    /// Does nothing when no context is set; otherwise the value must be a ProjectContext, because
    /// it is cast to one and disposed.
    /// </summary>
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
