namespace Peldera.SourceResolver.Nuget.TargetFramework;

public enum DotNetPlatform
{
    Unknown = 0,
    // .Net Standard Versions Unknown
    Net11,
    Net20,

    // Legacy Frameworks + Versions Unknown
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

    // Modern .NET
    Net50,
    Net60,
    Net70,
    Net80,
    Net90,

    // .NET Core
    NetCoreApp10,
    NetCoreApp11,
    NetCoreApp20,
    NetCoreApp21,
    NetCoreApp22,
    NetCoreApp30,
    NetCoreApp31,

    // .NET Standard
    NetStandard10,
    NetStandard11,
    NetStandard12,
    NetStandard13,
    NetStandard14,
    NetStandard15,
    NetStandard16,
    NetStandard20,
    NetStandard21,
}
