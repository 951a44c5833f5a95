namespace Peldera.SourceResolver.CommandExecution;

public enum CommandExecutionTimeoutType
{
    Default,
    Short,
    Medium,
    Long,

    // other names the package managers use for the same timeouts
    General = Short,
    Base = Short,
    Quick = Short,
    One = Short,
    GetToolVersion = Short,
    FastFail = Short,
    Standard = Medium,
    Two = Medium,
    Install = Medium,
    LongRun = Long,
    Extended = Long
}
