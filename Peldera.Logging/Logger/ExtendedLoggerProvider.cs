/*
 * Connects Microsoft host logging to the global LogManager, initializing it on first use.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.Extensions.Logging;

namespace Peldera.Logging.Logger
{
    public class ExtendedLoggerProvider : IExtendedLoggerProvider
    {
        private IExtendedLogger _logger;

        public ExtendedLoggerProvider(ICustomLoggerConfiguration configuration)
        {
            // Only the first provider built initializes LogManager; configurations passed to later
            // providers are ignored.
            if (!LogManager.IsInitialized())
            {
                LogManager.Initialize(new ExtendedLoggerFactory(configuration));
            }
        }

        public void Dispose()
        {
        }

        // Here we create a logger instance as requested in the CreateHostBuilder in program.cs. called once 
        public ILogger CreateLogger(string categoryName)
        {
            // The category name is not used: every logger is made for this provider's type, so
            // Class is always ExtendedLoggerProvider.
            _logger = LogManager.GetLogger(typeof(ExtendedLoggerProvider));
            return _logger;
        }
    }
}
