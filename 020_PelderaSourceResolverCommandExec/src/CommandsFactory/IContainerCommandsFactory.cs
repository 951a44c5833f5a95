/*
 * Turns a container name and a command into one shell command line.
 */
namespace Peldera.SourceResolver.CommandExecution.Container.CommandsFactory;

public interface IContainerCommandsFactory
{
    string CreateExecuteCommand(string containerName, string commandToExecute);
}
