/*
 * Holds the current Docker options in an AsyncLocal, so a value set in one async flow is seen by
 * code continuing from it but not by concurrent flows; Get returns null when nothing was set in
 * the flow.
 */
using System.Threading;

namespace Peldera.SourceResolver.Docker;

public sealed class DockerResolveOptionsProvider : IDockerResolveOptionsProvider
{
    private readonly AsyncLocal<DockerResolveOptions> _dockerResolveOptions;

    public DockerResolveOptionsProvider()
    {
        _dockerResolveOptions = new AsyncLocal<DockerResolveOptions>();
    }

    public void SetDockerResolveOptions(DockerResolveOptions dockerResolveOptions)
    {
        _dockerResolveOptions.Value = dockerResolveOptions;
    }

    
    public DockerResolveOptions GetDockerResolveOptions()
    {
        return _dockerResolveOptions.Value;
    }
}
