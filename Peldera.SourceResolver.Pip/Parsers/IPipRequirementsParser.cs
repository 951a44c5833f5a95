/*
 * Turns the lines of a requirements file into a sequence of package names.
 */
namespace Peldera.SourceResolver.Pip.Parsers;

public interface IPipRequirementsParser
{
    IEnumerable<string> ParsePackagesNames(IEnumerable<string> requirementsFileLines);
}
