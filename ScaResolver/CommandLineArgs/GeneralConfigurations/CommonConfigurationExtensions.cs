/*
 * Merges the general flags with values from the configuration file into the settings object,
 * preferring a flag whenever one is given and falling back to the file through Or.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.CommandLineArgs.GeneralConfigurations
{
    public static class CommonConfigurationExtensions
    {
        public static void HandleCommonConfigurationFlags(this ICommonConfigurationFlags flags,
            ScaResolverConfiguration configurationsToBePopulated, IScaResolverConfiguration configurationFile)
        {
            configurationsToBePopulated.Quiet = flags.IsQuiet;
            configurationsToBePopulated.LogLevel = flags.LogLevel.Or(configurationFile.LogLevel);
            // The merged value still goes through ThrowIfNull with the setting name, so a value
            // missing from both sources is not passed on silently.
            configurationsToBePopulated.ProjectName = flags.ProjectName.Or(configurationFile.ProjectName).ThrowIfNull("ProjectName");
            configurationsToBePopulated.LogsDirectory = flags.LogsDirectory.Or(configurationFile.LogsDirectory).ThrowIfNull("LogsDirectory");
            configurationsToBePopulated.BypassExitCode = flags.BypassExitCode.Or(configurationFile.BypassExitCode, false);
            // Proxies is replaced with an empty dictionary before ProxiesParameters adds entries
            // from the flags, so proxies from an earlier call do not remain.
            configurationsToBePopulated.Proxies = new Dictionary<ProxyType, Proxy>();
            configurationsToBePopulated.ProxiesParameters(flags.Proxies);
            // No flag exists for this setting; it comes only from the file.
            configurationsToBePopulated.ContainersImagesCacheDirectory =
                configurationFile.ContainersImagesCacheDirectory.ThrowIfNull("ContainersImagesCacheDirectory");
            configurationsToBePopulated.BreakOnManifestFailure =
                flags.BreakOnManifestFailure.Or(configurationFile.BreakOnManifestFailure, false);
            configurationsToBePopulated.DisableParameterSanitization = flags.DisableParameterSanitization;
        }
    }
}
