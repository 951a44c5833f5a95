/*
 * Builds a kubectl exec line that runs a quoted bash command in the named container of the pod
 * whose name ContainerInitializer read at startup.
 */
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

namespace Peldera.SourceResolver.CommandExecution.Container.CommandsFactory.Kubernetes;

public sealed class KubernetesCommandsFactory : IContainerCommandsFactory
{
    public string CreateExecuteCommand(string containerName, string commandToExecute)
    {
        return $"kubectl exec {ContainerInitializer.Name} -c {containerName} -- bash -c {commandToExecute.WrapWithSingleQuotes()}";
    }
}
