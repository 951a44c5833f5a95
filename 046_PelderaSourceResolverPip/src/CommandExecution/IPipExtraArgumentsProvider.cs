/*
 * Collects index URLs from requirement lines and renders them as pip arguments.
 */
namespace Peldera.SourceResolver.Pip.CommandExecution;

internal interface IPipExtraArgumentsProvider
{
    void UpdateArguments(string requirementLine);

    string GetArguments();

    string IndexUrl { get; }

    string ExtraIndexUrl { get; }
}
