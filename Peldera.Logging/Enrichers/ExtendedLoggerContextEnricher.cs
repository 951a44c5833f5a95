/*
 * Pushes a set of named properties onto Serilog's log context, which ExtendedLoggerFactory
 * enables; events logged until the returned handle is disposed carry those properties.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Serilog.Context;
using System;
using System.Collections.Generic;
using Serilog.Core.Enrichers;
using System.Linq;
using Serilog.Core;

namespace Peldera.Logging.Enrichers
{
    public class ExtendedLoggerContextEnricher : IExtendedLoggerEnricher
    {
        public IDisposable Enrich(IDictionary<string, object> properties)
        {
            // Null or empty input still returns a disposable from an empty push, so callers can
            // always dispose it.
            if (properties.IsNullOrEmpty())
                return LogContext.Push(Array.Empty<ILogEventEnricher>());

            var enrichers = properties.Select(ae => new PropertyEnricher(ae.Key, ae.Value, false)).ToArray();
            return LogContext.Push(enrichers);
        }
    }

}
