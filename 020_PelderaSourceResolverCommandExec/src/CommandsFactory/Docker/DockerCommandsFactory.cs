/*
 * Builds a docker exec line that runs a quoted bash command in the container whose id docker ps
 * finds by name filter.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.Container.CommandsFactory.Docker;

[ExcludeFromCodeCoverage]
public sealed class DockerCommandsFactory : IContainerCommandsFactory
{
    public string CreateExecuteCommand(string containerName, string commandToExecute)
    {
        return $"docker exec $(docker ps -q -f name={containerName}) bash -c {commandToExecute.WrapWithSingleQuotes()}";
    }
}
