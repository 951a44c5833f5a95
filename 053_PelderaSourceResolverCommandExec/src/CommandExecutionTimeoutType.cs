namespace Peldera.SourceResolver.CommandExecution;

public enum CommandExecutionTimeoutType
{
    Default,
    Short,
    Medium,
    Long
}
