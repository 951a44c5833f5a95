/*
 * Turns a timeout category into seconds at construction: Short 60, Medium 600, Long 3600, and any
 * other enum value, including undefined ones, 14400.
 */
namespace Peldera.SourceResolver.CommandExecution;

public sealed class CommandExecutionTimeout
{
    public CommandExecutionTimeout(CommandExecutionTimeoutType type)
    {
        Type = type;
        TimeoutInSeconds = type switch
        {
            CommandExecutionTimeoutType.Short => 60,
            CommandExecutionTimeoutType.Medium => 600,
            CommandExecutionTimeoutType.Long => 3600,
            _ => 14400
        };
    }

    public CommandExecutionTimeoutType Type { get; }

    public int TimeoutInSeconds { get; }
}
