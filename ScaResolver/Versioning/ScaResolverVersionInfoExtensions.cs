/*
 * Formats the tool's version line and logs it as information for builds under six months old,
 * otherwise as a warning suggesting an update.
 */
using Peldera.Logging.Abstractions.Interfaces;
using ScaResolver.Configuration;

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
        DateTime now = DateTime.Today;
        // Counts calendar months only, ignoring days: built in month 11, run in month 5 of the
        // next year gives (5 - 11) + 12 = 6, which reaches the limit.
        int monthsDifferences = (now.Month - versionInfo.BuildDate.Month) + ((now.Year - versionInfo.BuildDate.Year) * 12);
        
        string message = versionInfo.GetToolVersionMessage();
        if (monthsDifferences < DeprecationTimeMonths)
        {
            logger.Info(message);
            return;
        }

        message += $" was released more than {monthsDifferences} months ago. For an improved experience, bug fixes, and better performance we recommend updating it.";
        logger.Warning(message);
    }
}
