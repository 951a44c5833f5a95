/*
 * Global access point holding one shared logger factory for the process. Initialize must run
 * before any GetLogger, GetCurrentClassLogger or AddEnricher call, since all of them go through
 * that factory. A later Initialize replaces the factory for future loggers only.
 */
using System;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using System.Diagnostics;
using Serilog.Core;

namespace Peldera.Logging.Logger
{
    public static class LogManager
    {
        private static ILoggerFactory _loggerFactory;

        public static void Initialize(ILoggerFactory loggerFactory)
        {
            Ensure.NotNull(nameof(loggerFactory), loggerFactory);

            _loggerFactory = loggerFactory;
        }

        public static bool IsInitialized()
        {
            return _loggerFactory != null;
        }

        public static IExtendedLogger GetLogger(Type type)
        {
            Ensure.NotNull(nameof(type), type);
            // Before Initialize, the factory field is null and this call dereferences it.
            return _loggerFactory.Create(type);
        }

        public static IExtendedLogger GetLogger(Type type, Guid sessionId)
        {
            Ensure.NotNull(nameof(type), type);
            // An empty sessionId adds no SessionId property.
            return _loggerFactory.Create(type, sessionId);
        }

        /// <summary>
        /// As the .net core provides ILoggerFactory per default the MEF clients might be more interested in using
        /// MEF approach to save the efforts to migrate to IExtendedLoggerFactory interface.
        /// Meaning, you should be aware, where you will need to access he ILoggerFactory rather then the ILogger instance.
        /// </summary>
        /// <returns>The configured instance of the default logger factory.</returns>
        public static ILoggerFactory GetFactory()
        {
            return _loggerFactory;
        }

        public static IExtendedLogger GetCurrentClassLogger()
        {
            // Frame 1 is the method that called GetCurrentClassLogger, so the logger is named
            // after that method's declaring type.
            var stackFrame = new StackFrame(1);

            var type = stackFrame.GetMethod().DeclaringType;

            return _loggerFactory.Create(type);
        }

        public static void AddEnricher(ILogEventEnricher enricher)
        {
            // Rebuilds the shared pipeline; loggers already obtained keep the earlier one.
            _loggerFactory.AddEnricher(enricher);
        }
    }
}
