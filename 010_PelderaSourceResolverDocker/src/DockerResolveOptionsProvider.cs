/*
 * Holds the Docker options for the current async flow. Because it is registered as a single
 * instance, one resolution's value does not reach flows that did not inherit it.
 */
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
        // The value flows into async work started after this call in the same context.
        _dockerResolveOptions.Value = dockerResolveOptions;
    }

    public DockerResolveOptions GetDockerResolveOptions()
    {
        // Returns null if no options were set in this async flow.
        return _dockerResolveOptions.Value;
    }
}
