/*
 * Keeps the current project context in an AsyncLocal, so each asynchronous flow sees the context
 * set in it or inherited from its caller. ResetProjectContext disposes that context and clears it.
 */
using System.Threading;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
#pragma warning disable SA1649 // File name should match first type name

    [PublicAPI]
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
            return _projectContext.Value;
        }

        public void ResetProjectContext()
        {
            // Reset expects a ProjectContext; any other IProjectContext implementation makes the
            // cast below throw.
            if (_projectContext.Value == null)
            {
                return;
            }

            ((ProjectContext)_projectContext.Value).Dispose();
            _projectContext.Value = null;
        }
    }
}
