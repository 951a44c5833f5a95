/*
 * Maps a NuGet target framework string to the name of a DotNetPlatform member, falling back to
 * Unknown's name. GetStandard handles the long form such as ".NETFramework,Version=v4.7.2" by
 * splitting on the comma, stripping the version prefix and switching on the family name. A string
 * without a comma goes to GetLegacyStandard, which handles short monikers such as "netcoreapp3.1"
 * by removing the family prefix. Both paths end in the same per-family version tables.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Nuget.NugetTargetFramework;

public sealed class NugetTargetFrameworkStandardizer : INugetTargetFrameworkStandardizer
{
    private readonly IExtendedLogger _logger;

    public NugetTargetFrameworkStandardizer(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public string GetStandard(string targetFramework)
    {
        if (targetFramework.IsNullOrEmpty())
        {
            return DotNetPlatform.Unknown.ToString();
        }
        
        // Split never returns an empty array, so the checks below only separate one part (short
        // moniker), two parts (long form) and anything more, which is logged and treated as
        // Unknown.
        var frameworkParts = targetFramework.Split(',');

        if (!frameworkParts.IsNullOrEmpty() && frameworkParts.Length == 1)
        {
            return GetLegacyStandard(targetFramework);
        }

        if (frameworkParts.IsNullOrEmpty() || frameworkParts.Length != 2)
        {
            _logger.Warning($"Unable to collect Nuget target framework: {targetFramework}");
            return DotNetPlatform.Unknown.ToString();
        }

        // "Version=v4.7.2" becomes "4.7.2"; the family name is matched exactly and
        // case-sensitively, so an unlisted family gives Unknown.
        var frameworkVersion = GetCleanVersion(frameworkParts[1]);

        return frameworkParts[0] switch
        {
            ".NETCoreApp" => HandleNetCoreAppFramework(frameworkVersion),
            ".NETStandard" => HandleNetStandardFramework(frameworkVersion),
            ".NETFramework" => HandleNetFramework(frameworkVersion),
            _ => DotNetPlatform.Unknown.ToString(),
        };
    }
    
    public string GetLegacyStandard(string targetFramework)
    {
        if (targetFramework.IsNullOrEmpty())
        {
            return DotNetPlatform.Unknown.ToString();
        }

        // Order matters: "netcoreapp" and "netstandard" both contain "net", so they must be tested
        // before the generic branch below.
        if (targetFramework.Contains("netcoreapp"))
        {
            return HandleNetCoreAppFrameworkLegacy(targetFramework);
        }

        if (targetFramework.Contains("netstandard"))
        {
            return HandleNetStandardFrameworkLegacy(targetFramework);
        }
        
        // net5.0 and net6.0 are matched whole before the generic branch, which would strip "net"
        // and the dot and look up "50" or "60" in the .NET Framework table, giving Unknown.
        if ("net5.0".Equals(targetFramework))
        {
            return DotNetPlatform.Net50.ToString();
        }

        if ("net6.0".Equals(targetFramework))
        {
            return DotNetPlatform.Net60.ToString();
        }
        
        // For example "net472" becomes "472" and maps to Net472; any other string containing "net"
        // also lands here and gives Unknown unless its remainder is in the table.
        if (targetFramework.Contains("net"))
        {
            return HandleNetFrameworkLegacy(targetFramework);
        }

        return DotNetPlatform.Unknown.ToString();
    }

    private static string GetCleanVersion(string frameworkVersion)
    {
        return frameworkVersion.Replace("Version=v", string.Empty);
    }

    private static string HandleNetCoreAppFramework(string frameworkVersion)
    {
        // Versions 5.0 and 6.0 under .NETCoreApp map to Net50 and Net60, the same members the
        // short net5.0 and net6.0 monikers give.
        return frameworkVersion switch {
            "1.0" => DotNetPlatform.NetCoreApp10.ToString(),
            "1.1" => DotNetPlatform.NetCoreApp11.ToString(),
            "2.0" => DotNetPlatform.NetCoreApp20.ToString(),
            "2.1" => DotNetPlatform.NetCoreApp21.ToString(),
            "2.2" => DotNetPlatform.NetCoreApp22.ToString(),
            "3.0" => DotNetPlatform.NetCoreApp30.ToString(),
            "3.1" => DotNetPlatform.NetCoreApp31.ToString(),
            "5.0" => DotNetPlatform.Net50.ToString(),
            "6.0" => DotNetPlatform.Net60.ToString(),
            _ => DotNetPlatform.Unknown.ToString()
        };
    }
    
    private static string HandleNetStandardFramework(string frameworkVersion)
    {
        return frameworkVersion switch {
            "1.0" => DotNetPlatform.NetStandard10.ToString(),
            "1.1" => DotNetPlatform.NetStandard11.ToString(),
            "1.2" => DotNetPlatform.NetStandard12.ToString(),
            "1.3" => DotNetPlatform.NetStandard13.ToString(),
            "1.4" => DotNetPlatform.NetStandard14.ToString(),
            "1.5" => DotNetPlatform.NetStandard15.ToString(),
            "1.6" => DotNetPlatform.NetStandard16.ToString(),
            "2.0" => DotNetPlatform.NetStandard20.ToString(),
            "2.1" => DotNetPlatform.NetStandard21.ToString(),
            _ => DotNetPlatform.Unknown.ToString()
        };
    }

    private static string HandleNetFramework(string frameworkVersion)
    {
        // Dots are removed so the long form "4.7.2" and the short form "472" reach the same key;
        // "4.0.3" becomes "403".
        frameworkVersion = frameworkVersion.Replace(".", string.Empty);
        
        return frameworkVersion switch {
            "11" => DotNetPlatform.Net11.ToString(),
            "20" => DotNetPlatform.Net20.ToString(),
            "35" => DotNetPlatform.Net35.ToString(),
            "40" => DotNetPlatform.Net40.ToString(),
            "403" => DotNetPlatform.Net403.ToString(),
            "45" => DotNetPlatform.Net45.ToString(),
            "451" => DotNetPlatform.Net451.ToString(),
            "452" => DotNetPlatform.Net452.ToString(),
            "46" => DotNetPlatform.Net46.ToString(),
            "461" => DotNetPlatform.Net461.ToString(),
            "462" => DotNetPlatform.Net462.ToString(),
            "47" => DotNetPlatform.Net47.ToString(),
            "471" => DotNetPlatform.Net471.ToString(),
            "472" => DotNetPlatform.Net472.ToString(),
            "48" => DotNetPlatform.Net48.ToString(),
            _ => DotNetPlatform.Unknown.ToString()
        };
    }

    private static string HandleNetCoreAppFrameworkLegacy(string targetFramework)
        => HandleNetCoreAppFramework(targetFramework.Replace("netcoreapp", string.Empty));

    private static string HandleNetStandardFrameworkLegacy(string targetFramework)
        => HandleNetStandardFramework(targetFramework.Replace("netstandard", string.Empty));

    /// <summary>
    /// Replace removes every occurrence of "net", not only a leading one.
    /// </summary>
    private static string HandleNetFrameworkLegacy(string targetFramework)
        => HandleNetFramework(targetFramework.Replace("net", string.Empty));
}
