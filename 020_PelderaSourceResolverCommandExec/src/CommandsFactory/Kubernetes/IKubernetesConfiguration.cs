/*
 * Settings registered only when Kubernetes is on: an image pull secret defaulting to empty and a
 * node minimum defaulting to 4.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.CommandExecution.Container.CommandsFactory.Kubernetes;

public interface IKubernetesConfiguration
{
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string ImagePullSecret { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = 4)]
    int MinimumNodes { get; }
}
