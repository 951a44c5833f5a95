/*
 * Holds one Serilog LoggerConfiguration, attaches any supplied enrichers at construction, and
 * builds loggers from it; AddEnricher adds to that same configuration before building, so later
 * loggers include every enricher added so far.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;

namespace Peldera.Logging
{
    public class DefaultLoggerFactory
    {
        private LoggerConfiguration _configuration;

        public DefaultLoggerFactory(LoggerConfiguration configuration, ILogEventEnricher[] enrichers = null)
        {
            if (enrichers != null)
                configuration.Enrich.With(enrichers);

            _configuration = configuration;
        }

        public ILogger AddEnricher(ILogEventEnricher enricher)
        {
            _configuration.Enrich.With(enricher);
            return Create();
        }

        public ILogger Create()
        {
            return _configuration.CreateLogger();
        }
    }
}
