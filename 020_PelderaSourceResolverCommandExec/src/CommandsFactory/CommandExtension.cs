/*
 * Wraps a string in single quotes for bash, turning each embedded quote into '\''.
 */
namespace Peldera.SourceResolver.CommandExecution.Container.CommandsFactory;

public static class CommandExtension
{
    public static string WrapWithSingleQuotes(this string commandToExecute)
    {
        var text = commandToExecute.Replace("'", "'\\''");
        return $"'{text}'";
    }
}
