/*
 * Declares two lookups that turn a target framework string into a standard string.
 */
namespace Peldera.SourceResolver.Nuget.NugetTargetFramework
{
    public interface INugetTargetFrameworkStandardizer
    {
        string GetStandard(string targetFramework);

        string GetLegacyStandard(string targetFramework);
    }
}
