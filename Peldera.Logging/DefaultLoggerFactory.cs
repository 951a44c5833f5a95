/*
 * Holds one Serilog LoggerConfiguration, attaches any supplied enrichers at construction, and
 * builds loggers from it; AddEnricher records enrichers that are applied to each logger built, so later
 * loggers include every enricher added so far.
 */
using System.Collections.Generic;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;

namespace Peldera.Logging
{
    public class DefaultLoggerFactory
    {
        private LoggerConfiguration _configuration;
        private ILogger _logger;
        private readonly List<ILogEventEnricher> _addedEnrichers = new List<ILogEventEnricher>();

        public DefaultLoggerFactory(LoggerConfiguration configuration, ILogEventEnricher[] enrichers = null)
        {
            if (enrichers != null)
                configuration.Enrich.With(enrichers);

            _configuration = configuration;
        }

        public ILogger AddEnricher(ILogEventEnricher enricher)
        {
            _addedEnrichers.Add(enricher);
            return Create();
        }

        public ILogger Create()
        {
            if (_logger == null)
                _logger = _configuration.CreateLogger();
            return _logger.ForContext(_addedEnrichers.ToArray());
        }
    }
}
