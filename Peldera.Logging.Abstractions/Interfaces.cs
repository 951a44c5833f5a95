/*
 * Peldera.Logging.Abstractions: the logging contracts the rest of the program is written against
 * and that Peldera.Logging (038) implements. Written for this build from those callers; only the
 * members they use.
 */
using Serilog.Core;

namespace Peldera.Logging.Abstractions.Interfaces
{
    public interface IExtendedLogger : Microsoft.Extensions.Logging.ILogger
    {
        void Debug(string message, object additionalInfo = null);

        void Info(string message, object additionalInfo = null);

        void Warning(string message, Exception exception = null, object additionalInfo = null);

        void Error(string message, Exception exception = null, object additionalInfo = null);

        void Fatal(string message, Exception exception = null, object additionalInfo = null);

        void LogGracefulShutdown(string methodName);
    }

    public interface ILoggerFactory
    {
        IExtendedLogger Create(Type type, Guid sessionId = default);

        void AddEnricher(ILogEventEnricher enricher);
    }

    /// <summary>The settings ExtendedLoggerFactory reads.</summary>
    public interface ICustomLoggerConfiguration
    {
        string LogFileLocation { get; }
        int LogFileMaxRetentionCount { get; }
        bool EnableStdout { get; }
        bool EnableInnerLog { get; }
        bool EnableSeq { get; }
        string LogEventLevel { get; }
        string Version { get; }
        bool Pretty { get; }
        string PrettyTemplate { get; }
    }

    public interface IExtendedLoggerEnricher
    {
        /// <summary>Adds the properties to every event logged until the result is disposed.</summary>
        IDisposable Enrich(IDictionary<string, object> properties);
    }

    public interface IExtendedLoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider
    {
    }
}

namespace Peldera.Logging.Abstractions.Enriching
{
    using Peldera.Logging.Abstractions.Interfaces;

    public static class ExtendedLoggerEnricherExtensions
    {
        /// <summary>Enriches with the public properties of an object, e.g. new { ScanId, TenantId }.</summary>
        public static IDisposable Enrich(this IExtendedLoggerEnricher enricher, object properties) =>
            enricher.Enrich(properties.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(properties)));
    }
}
