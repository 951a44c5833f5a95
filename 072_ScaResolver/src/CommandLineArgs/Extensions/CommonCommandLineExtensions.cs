/*
 * Builds a new ScaResolverConfiguration from the common flags and the loaded configuration. Each
 * merged value takes the flag unless Or sees it as unset, and then the configured value. Quiet
 * comes only from the flag and the logs directory only from configuration. A missing project name
 * or logs directory throws an ArgumentException.
 */
using ScaResolver.Configuration;
using Serilog.Events;

namespace ScaResolver.CommandLineArgs.Extensions
{
    public static class CommonCommandLineExtensions
    {
        public static ScaResolverConfiguration HandleCommonParsedFlags(this CommonCommandLineFlags flags, IScaResolverConfiguration configuration, ExecutionMode executionMode)
        {
            return new ScaResolverConfiguration
            {
                Mode = executionMode,
                Quiet = flags.IsQuiet,
                LogLevel = flags.LogLevel.Or(configuration.LogLevel, LogEventLevel.Verbose),
                ProjectName = flags.ProjectName.Or(configuration.ProjectName).ThrowIfNull(nameof(ScaResolverConfiguration.ProjectName)),
                LogsDirectory = configuration.LogsDirectory.ThrowIfNull(nameof(ScaResolverConfiguration.LogsDirectory)),
                BypassExitCode = flags.BypassExitCode.Or(configuration.BypassExitCode, false)
            };
        }
    }
}
