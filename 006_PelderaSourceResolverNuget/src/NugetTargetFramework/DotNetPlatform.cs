/*
 * Enumerates .NET platform targets grouped by family: Net11 through Net60, then NetCoreApp, then
 * NetStandard, each family in ascending version order.
 */
namespace Peldera.SourceResolver.Nuget.NugetTargetFramework
{
    public enum DotNetPlatform
    {
        /// <summary>
        /// Declared first, so it has value 0 and is what an unassigned DotNetPlatform holds.
        /// </summary>
        Unknown,
        Net11,
        Net20,
        Net35,
        Net40,
        Net403,
        Net45,
        Net451,
        Net452,
        Net46,
        Net461,
        Net462,
        Net47,
        Net471,
        Net472,
        Net48,
        Net50,
        Net60,
        NetCoreApp10,
        NetCoreApp11,
        NetCoreApp20,
        NetCoreApp21,
        NetCoreApp22,
        NetCoreApp30,
        NetCoreApp31,
        NetStandard10,
        NetStandard11,
        NetStandard12,
        NetStandard13,
        NetStandard14,
        NetStandard15,
        NetStandard16,
        NetStandard20,
        NetStandard21
    }
}
