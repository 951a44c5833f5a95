/*
 * Describes every value the configuration file can give, extending IMultiSourceConfiguration with
 * further file settings. ScaResolverConfiguration implements it, and the Handle* flag extensions
 * receive it as their configurationFile argument. The DefaultValue attributes are
 * System.ComponentModel metadata and assign nothing by themselves; other code has to read them to
 * apply the defaults.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Serilog.Events;

namespace ScaResolver.Configuration
{
    /// <summary>
    /// The values a configuration file (Configuration.yml) may give; the command line flags override them.
    /// </summary>
    public interface IScaResolverConfiguration : IMultiSourceConfiguration
    {
        string Errors { get; }
        string ProjectName { get; }
        string ExcludePatterns { get; }
        bool OverrideDefaultExcludes { get; }
        bool IgnoreDevDependencies { get; }
        bool IgnoreTestDependencies { get; }
        bool EnableContainerScan { get; }
        ICollection<string> ContainersImages { get; }
        string GraphvizVersion { get; }
        IDictionary<string, ICollection<string>> AdditionalManifestPatterns { get; }
        PythonVersion? PythonVersion { get; }
        string NugetCliPath { get; }
        string NetRcPath { get; }
        string PipDepTreeVersion { get; }
        string ResolverResultPath { get; }
        string ContainersResultPath { get; }
        string SastResultPath { get; }
        string ManifestsPath { get; }
        bool BypassExitCode { get; }
        bool BreakOnManifestFailure { get; }
        string SastUserName { get; }
        string SastPassword { get; }
        string SastProjectId { get; }
        string SastProjectName { get; }
        string SastServer { get; }
        /// <summary>
        /// These three have no command line option; HandleSastConfiguration copies them straight
        /// from this interface.
        /// </summary>
        int OldResultsThresholdMinutes { get; }
        int EngineResultsSendTimeOutMinutes { get; }
        int EngineResultsReceiveTimeOutMinutes { get; }

        /// <summary>
        /// A relative default, so where the logs land depends on how the path is resolved later.
        /// </summary>
        [DefaultValue("logs")]
        string LogsDirectory { get; }

        [DefaultValue("containers-images-cache")]
        string ContainersImagesCacheDirectory { get; }

        [DefaultValue("https://api-sca.vendor.example")]
        string ServerUrl { get; }

        [DefaultValue("https://platform.vendor.example")]
        string AuthenticationServerUrl { get; }

        [DefaultValue("https://sca.vendor.example")]
        string ScaAppUrl { get; }

        [DefaultValue(SeverityThreshold.None)]
        SeverityThreshold SeverityThreshold { get; }

        /// <summary>
        /// With the defaults, 120 retries at a 5-second delay add up to 600 seconds, if each retry
        /// waits the delay once.
        /// </summary>
        [DefaultValue(5)]
        int ScanReportWaitForFinishDelayInSeconds { get; }

        [DefaultValue(120)]
        int ScanReportMaxRetries { get; }
    }
}
