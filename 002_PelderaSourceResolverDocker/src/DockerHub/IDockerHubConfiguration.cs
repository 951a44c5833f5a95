/*
 * Supplies optional Docker Hub credentials, both defaulting to empty; unless both are non-blank,
 * token requests are made anonymously.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    public interface IDockerHubConfiguration
    {
        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string DockerhubUsername { set; get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string DockerhubToken { set; get; }
    }
}
