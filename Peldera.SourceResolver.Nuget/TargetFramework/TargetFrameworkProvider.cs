/*
 * Maps target-framework strings to the DotNetPlatform enum, and maps enum values back to the short
 * names used in project assets files. Input with no comma, such as "net6.0" or "netstandard2.0",
 * goes through substring checks in the legacy method. Input with exactly one comma, such as
 * ".NETCoreApp,Version=v6.0", has its version cut out by regex and is dispatched on the identifier
 * before the comma. Both routes end in the same per-family lookup tables, so any version missing
 * from a table becomes Unknown.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Nuget.TargetFramework;

public sealed class TargetFrameworkProvider : ITargetFrameworkProvider
{
    /// <summary>
    /// The greedy `.*` runs to the last 'v', and the group takes the text after it up to any '/'.
    /// Example: "Version=v4.7.2" gives "4.7.2". With no 'v' the result is empty, which every table
    /// maps to Unknown.
    /// </summary>
    private const string RegexVersionExtractor = @".*v(?<version>[^\/]*)";

    private readonly Regex _regexVersionExtractor;
    private readonly IExtendedLogger _logger;

    public TargetFrameworkProvider(IExtendedLogger logger)
    {
        _logger = logger;
        _regexVersionExtractor = new Regex(RegexVersionExtractor, RegexOptions.Compiled);
    }

    public DotNetPlatform UniformedTargetFramework(string targetFramework)
    {
        _logger.Info($"Target Framework defined: {targetFramework}");
        
        if (targetFramework.IsNullOrEmpty())
        {
            return DotNetPlatform.Unknown;
        }

        // One part goes to the legacy short form and two parts to the long form; three or more,
        // such as a trailing ",Profile=Client", are logged as a warning and return Unknown.
        var splitedTargetFramework = targetFramework.Split(',');
        
        if (!splitedTargetFramework.IsNullOrEmpty() && splitedTargetFramework.Length == 1)
        {
            return UniformedLegacyTargetFramework(targetFramework);
        }
        
        if (splitedTargetFramework.IsNullOrEmpty() || splitedTargetFramework.Length != 2)
        {
            _logger.Warning($"Unable to collect Nuget target framework: {targetFramework}");
            // third party maybe return output in unregular mode, set as normal that unable get TF from there.
            return DotNetPlatform.Unknown;
        }

        // Only the second part goes through the regex; the identifier before the comma must match
        // one of the switch labels exactly, including case.
        var version = GetCleanVersion(splitedTargetFramework[1]);

        var dotNetPlatform = splitedTargetFramework[0] switch
        {
            ".NETCoreApp" => HandleNetCoreAppFramework(version),
            ".NETStandard" => HandleNetStandardFramework(version),
            ".NETFramework" => HandleNetFramework(version),
            _ => DotNetPlatform.Unknown
        };

        return dotNetPlatform;
    }

    public DotNetPlatform UniformedLegacyTargetFramework(string targetFramework)
    {
        if (targetFramework.IsNullOrEmpty())
        {
            return DotNetPlatform.Unknown;
        }
        
        // Order matters. "netcoreapp" and "netstandard" both contain "net", so they are tested
        // before the catch-all "net" check. net5.0 to net9.0 are matched exactly, because the
        // catch-all would send "net6.0" on as "6.0", which has its dots removed to give "60",
        // which maps to Unknown.
        if (targetFramework.Contains("netcoreapp"))
        {
            return HandleNetCoreAppFrameworkLegacy(targetFramework);
        }

        if (targetFramework.Contains("netstandard"))
        {
            return HandleNetStandardFrameworkLegacy(targetFramework);
        }

        if ("net5.0".Equals(targetFramework))
        {
            return DotNetPlatform.Net50;
        }
        
        if ("net6.0".Equals(targetFramework))
        {
            return DotNetPlatform.Net60;
        }
        
        if ("net7.0".Equals(targetFramework))
        {
            return DotNetPlatform.Net70;
        }
        
        if ("net8.0".Equals(targetFramework))
        {
            return DotNetPlatform.Net80;
        }
        
        if ("net9.0".Equals(targetFramework))
        {
            return DotNetPlatform.Net90;
        }

        // Removes every "net" and uses the .NET Framework table. Example: "net472" gives "472" and
        // "net4.7.2" gives "472" too, both Net472; "net10.0" gives "100", which maps to Unknown.
        if (targetFramework.Contains("net"))
        {
            return HandleNetFrameworkLegacy(targetFramework);
        }
        
        return DotNetPlatform.Unknown;
    }

    private string GetCleanVersion(string frameworkVersion)
    {
        var matchVersionNumber = _regexVersionExtractor.Match(frameworkVersion);

        return !matchVersionNumber.Success ? string.Empty : matchVersionNumber.Groups["version"].Value;
    }

    #region Core App

    /// <summary>
    /// The long form's "5.0" to "9.0" also land here, because those versions use the .NETCoreApp
    /// identifier.
    /// </summary>
    private static DotNetPlatform HandleNetCoreAppFramework(string frameworkVersion) =>
        frameworkVersion switch
        {
            "1.0" => DotNetPlatform.NetCoreApp10,
            "1.1" => DotNetPlatform.NetCoreApp11,
            "2.0" => DotNetPlatform.NetCoreApp20,
            "2.1" => DotNetPlatform.NetCoreApp21,
            "2.2" => DotNetPlatform.NetCoreApp22,
            "3.0" => DotNetPlatform.NetCoreApp30,
            "3.1" => DotNetPlatform.NetCoreApp31,
            "5.0" => DotNetPlatform.Net50,
            "6.0" => DotNetPlatform.Net60,
            "7.0" => DotNetPlatform.Net70,
            "8.0" => DotNetPlatform.Net80,
            "9.0" => DotNetPlatform.Net90,
            _ => DotNetPlatform.Unknown
        };

    #endregion

    #region Standard

    private static DotNetPlatform HandleNetStandardFramework(string frameworkVersion) =>
        frameworkVersion switch
        {
            "1.0" => DotNetPlatform.NetStandard10,
            "1.1" => DotNetPlatform.NetStandard11,
            "1.2" => DotNetPlatform.NetStandard12,
            "1.3" => DotNetPlatform.NetStandard13,
            "1.4" => DotNetPlatform.NetStandard14,
            "1.5" => DotNetPlatform.NetStandard15,
            "1.6" => DotNetPlatform.NetStandard16,
            "2.0" => DotNetPlatform.NetStandard20,
            "2.1" => DotNetPlatform.NetStandard21,
            _ => DotNetPlatform.Unknown
        };

    #endregion

    #region Framework

    private static DotNetPlatform HandleNetFramework(string frameworkVersion)
    {
        // Dropping the dots lets dotted and compact spellings share one key: "4.0.3" and "403"
        // both map to Net403.
        frameworkVersion = frameworkVersion.Replace(".", string.Empty);

        return frameworkVersion switch
        {
            "11" => DotNetPlatform.Net11,
            "20" => DotNetPlatform.Net20,
            "35" => DotNetPlatform.Net35,
            "40" => DotNetPlatform.Net40,
            "403" => DotNetPlatform.Net403,
            "45" => DotNetPlatform.Net45,
            "451" => DotNetPlatform.Net451,
            "452" => DotNetPlatform.Net452,
            "46" => DotNetPlatform.Net46,
            "461" => DotNetPlatform.Net461,
            "462" => DotNetPlatform.Net462,
            "47" => DotNetPlatform.Net47,
            "471" => DotNetPlatform.Net471,
            "472" => DotNetPlatform.Net472,
            "48" => DotNetPlatform.Net48,
            _ => DotNetPlatform.Unknown
        };
    }

    #endregion

    /// <summary>
    /// Each listed member's string, fed back through UniformedLegacyTargetFramework, gives the same
    /// member; for example "netcoreapp3.1" gives NetCoreApp31 and "net5.0" gives Net50. Unknown and
    /// any unlisted value give an empty string.
    /// </summary>
    public string ParseFrameworkToProjectAssetsFormat(DotNetPlatform dotNetPlatform) =>
        (dotNetPlatform switch
        {
            DotNetPlatform.Unknown => string.Empty,
            DotNetPlatform.Net11 => "net11",
            DotNetPlatform.Net20 => "net20",
            DotNetPlatform.Net35 => "net35",
            DotNetPlatform.Net40 => "net40",
            DotNetPlatform.Net403 => "net403",
            DotNetPlatform.Net45 => "net45",
            DotNetPlatform.Net451 => "net451",
            DotNetPlatform.Net452 => "net452",
            DotNetPlatform.Net46 => "net46",
            DotNetPlatform.Net461 => "net461",
            DotNetPlatform.Net462 => "net462",
            DotNetPlatform.Net47 => "net47",
            DotNetPlatform.Net471 => "net471",
            DotNetPlatform.Net472 => "net472",
            DotNetPlatform.Net48 => "net48",
            DotNetPlatform.Net50 => "net5.0",
            DotNetPlatform.Net60 => "net6.0",
            DotNetPlatform.Net70 => "net7.0",
            DotNetPlatform.Net80 => "net8.0",
            DotNetPlatform.Net90 => "net9.0",
            DotNetPlatform.NetCoreApp10 => "netcoreapp1.0",
            DotNetPlatform.NetCoreApp11 => "netcoreapp1.1",
            DotNetPlatform.NetCoreApp20 => "netcoreapp2.0",
            DotNetPlatform.NetCoreApp21 => "netcoreapp2.1",
            DotNetPlatform.NetCoreApp22 => "netcoreapp2.2",
            DotNetPlatform.NetCoreApp30 => "netcoreapp3.0",
            DotNetPlatform.NetCoreApp31 => "netcoreapp3.1",
            DotNetPlatform.NetStandard10 => "netstandard1.0",
            DotNetPlatform.NetStandard11 => "netstandard1.1",
            DotNetPlatform.NetStandard12 => "netstandard1.2",
            DotNetPlatform.NetStandard13 => "netstandard1.3",
            DotNetPlatform.NetStandard14 => "netstandard1.4",
            DotNetPlatform.NetStandard15 => "netstandard1.5",
            DotNetPlatform.NetStandard16 => "netstandard1.6",
            DotNetPlatform.NetStandard20 => "netstandard2.0",
            DotNetPlatform.NetStandard21 => "netstandard2.1",
            _ => string.Empty,
        }).ToLower();

    #region Legacy

    /// <summary>
    /// Example: "netcoreapp3.1" has its prefix removed to give "3.1", which maps to NetCoreApp31.
    /// </summary>
    private static DotNetPlatform HandleNetCoreAppFrameworkLegacy(string targetFramework) =>
        HandleNetCoreAppFramework(targetFramework.Replace("netcoreapp", string.Empty));

    private static DotNetPlatform HandleNetStandardFrameworkLegacy(string targetFramework) =>
        HandleNetStandardFramework(targetFramework.Replace("netstandard", string.Empty));

    /// <summary>
    /// Plain "net" input leaves an empty string, which maps to Unknown.
    /// </summary>
    private static DotNetPlatform HandleNetFrameworkLegacy(string targetFramework)
        => HandleNetFramework(targetFramework.Replace("net", string.Empty));

    #endregion
}
