/*
 * Collects index options from requirement lines and renders them as extra pip arguments.
 */
namespace Peldera.SourceResolver.Pip.Services
{
    public interface IPipExtraArgumentsProvider
    {
        void UpdateArguments(string requirementLine);

        string GetArguments();

        string IndexUrl { get; }

        string ExtraIndexUrl { get; }
    }
}
