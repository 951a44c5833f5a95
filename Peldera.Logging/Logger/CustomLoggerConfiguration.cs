/*
 * Concrete logging settings read by ExtendedLoggerFactory: the level name, console output style,
 * the Seq switch, file location and retention, plus APM and metrics values. The parameterless
 * constructor supplies a console text template, and the other constructor takes the four core
 * settings. Get-only properties without initializers stay at their type defaults.
 */
using System;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Logger
{
    public sealed class CustomLoggerConfiguration : ICustomLoggerConfiguration
    {
        public string LogFileLocation { get; set; }
        /// <summary>
        /// Passed to the file sink as the number of log files it retains.
        /// </summary>
        public int LogFileMaxRetentionCount { get; } = 1;
        public bool EnableStdout { get; set; } = true;
        public bool EnableInnerLog { get; set; }
        public Uri SeqUrl { get; }
        public bool EnableSeq { get; set; }
        public string StackName => null;
        /// <summary>
        /// Must be a Serilog LogEventLevel name such as Information, because the factory parses it
        /// case-sensitively.
        /// </summary>
        public string LogEventLevel { get; set; } = "Information";
        public string LogGroupName => null;
        public string Version { get; }
        public string ServiceName { get; }
        public string Environment { get; set; }
        public bool EnableApm { get; set; }
        public string ApmServiceName { get; set; }
        public int ApmMaxBatchEventCount { get; set; }
        public Uri ApmServerUrl { get; set; }
        public bool Pretty { get; set; }
        public string PrettyTemplate { get; set; }
        public int SystemMetricIntervalSeconds { get; set; }
        public bool EnableSystemMetric { get; set; }
        public string ApmSecretToken { get; set; }
        public double ApmMetricsIntervalInSeconds { get; set; }
        public double ApmTransactionSampleRate { get; set; }
        public string ApmLogLevel { get; set; }
        public bool ApmCentralConfig { get; set; }
        public string ApmFlushInterval { get; set; }
        public bool EnableMetrics { get; set; }

        public CustomLoggerConfiguration()
        {
            // Used only when console output is enabled and Pretty is set; the placeholders follow
            // Serilog output template syntax.
            PrettyTemplate = "{NewLine}{Timestamp:yyyy-MM-dd'T'HH:mm:sszzz} {Level}\t {Class} {Message} {@AdditionalInfo} {Exception}";
        }

        /// <summary>
        /// Location and level must be non-blank; properties not assigned here keep their
        /// initializer values.
        /// </summary>
        public CustomLoggerConfiguration(string logLocation, bool enableStdout, bool enableSeq, string logLevel) : this()
        {
            Ensure.NotNullOrWhitespace(nameof(logLocation), logLocation);
            Ensure.NotNullOrWhitespace(nameof(logLevel), logLevel);

            LogFileLocation = logLocation;
            EnableStdout = enableStdout;
            EnableSeq = enableSeq;
            LogEventLevel = logLevel;
        }
    }
}
