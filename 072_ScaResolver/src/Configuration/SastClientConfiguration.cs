/*
 * Supplies fixed SAST client settings through ISastClientConfiguration. The proxy host, API
 * version, retry, polling, parallelism and timeout values are get-only constants, while the
 * old-results threshold and the unsupported-languages string can be set.
 */
using Peldera.Infra;
using Peldera.SastCorrelationInfra;

namespace ScaResolver.Configuration
{
    public sealed class SastClientConfiguration : ISastClientConfiguration
    {
        [ConfigurationOptions(AllowDefault = true)]
        public int OldResultsThresholdMinutes { get; set; }

        public string SastProxyHost { get; } = "http://nohost";

        public string SastProxyApiVersion { get; } = "v1";

        public int Retries { get; } = 1;

        public int StatusCheckIntervalInSeconds { get; } = 1;

        public int ParallelScans { get; } = 1;

        public int ScanTimeoutInMinutes { get; } = 2;

        /// <summary>
        /// Returns the fixed key names defined in SastEnvironmentVariableNames, created once with
        /// this instance.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        public ISastEnvironmentVariableNames SastEnvironmentVariableNames { get; } = new SastEnvironmentVariableNames();

        public string SastUnSupportedLanguagesString { get; set; } = "JavaScript";
    }
}
