/*
 * Builds the tool's version banner and logs it. Builds under six months old log at information
 * level; older builds log a warning that also states their age in months.
 */
using System;
using Peldera.Logging.Abstractions.Interfaces;

namespace ScaResolver.Versioning;
public static class ScaResolverVersionInfoExtensions
{
    private const int DeprecationTimeMonths = 6;
    public static string GetToolVersionMessage(this ScaResolverVersionInfo versionInfo)
    {
        return $"DormeVia Resolver {versionInfo.Version}";
    }

    public static void LogToolVersion(this ScaResolverVersionInfo versionInfo, IExtendedLogger logger)
    {
        DateTime today = DateTime.Today;
        // Counts calendar months only and ignores days. A build in month 11 that is checked in
        // month 2 of the next year gives 2 - 11 + 12 = 3.
        int monthsSinceBuild = today.Month - versionInfo.BuildDate.Month
                               + 12 * (today.Year - versionInfo.BuildDate.Year);
        
        string versionMessage = versionInfo.GetToolVersionMessage();

        if (monthsSinceBuild < DeprecationTimeMonths)
        {
            logger.Info(versionMessage);
        }
        else
        {
            versionMessage +=
                $" was released more than {monthsSinceBuild} months ago. For an improved experience, bug fixes, and better performance we recommend updating it.";
            logger.Warning(versionMessage);
        }
    }
}
