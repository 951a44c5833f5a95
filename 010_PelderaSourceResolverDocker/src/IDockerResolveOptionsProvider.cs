/*
 * Holds DockerResolveOptions: one caller sets them and others read them back.
 */
namespace Peldera.SourceResolver.Docker;

public interface IDockerResolveOptionsProvider
{
    void SetDockerResolveOptions(DockerResolveOptions dockerResolveOptions);
    
    DockerResolveOptions GetDockerResolveOptions();
}
