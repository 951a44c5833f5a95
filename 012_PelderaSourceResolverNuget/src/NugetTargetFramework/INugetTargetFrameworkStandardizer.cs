/*
 * Declares two string conversions of a target framework name, a standard form and a legacy form,
 * each with a CA1308 suppression.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Nuget.NugetTargetFramework;

public interface INugetTargetFrameworkStandardizer
{
    /// <summary>
    /// The suppression only silences the analyzer warning; it does not change any casing by itself.
    /// </summary>
    [SuppressMessage("Usage", "CA1308:Normalize strings to uppercase", Justification = "target framework names don't work with upper case")]
    string GetStandard(string targetFramework);

    [SuppressMessage("Usage", "CA1308:Normalize strings to uppercase", Justification = "target framework names don't work with upper case")]
    string GetLegacyStandard(string targetFramework);
}
