/*
 * Adapts a Serilog logger to both the library's own logging interface and the Microsoft logging
 * interface. Each level method writes the caller's text as the Message property. When extra data
 * is given, it also attaches the normalized form as a destructured AdditionalInfo. Calls that
 * arrive through the Microsoft interface are rendered by the caller's formatter and routed back
 * into the same level methods.
 */
using System;
using Peldera.Logging.Abstractions.Interfaces;
using Serilog;
using Microsoft.Extensions.Logging;
using Peldera.Infra;

namespace Peldera.Logging.Logger
{
    public sealed class ExtendedLogger : IExtendedLogger
    {

        private readonly Serilog.ILogger _logger;

        /// <summary>
        /// The text is passed as a property value rather than used as the template, so braces
        /// inside it are never parsed as placeholders and all events share one template.
        /// </summary>
        private const string Message = "{Message}";
        private const string MessageAdditionalInfo = Message + " {@AdditionalInfo}";

        public ExtendedLogger(Serilog.ILogger logger)
        {
            // Loggers from ExtendedLoggerFactory.Create arrive here already carrying the Class and
            // Namespace properties, plus SessionId when one was given.
            Ensure.NotNull(nameof(logger), logger);

            _logger = logger;
        }

        public void Debug(string message, object additionalInfo = null)
        {
            // Without extra data, the shorter template is used so that no empty AdditionalInfo
            // property appears.
            if (additionalInfo == null)
                _logger.Debug(Message, message);
            else
                _logger.Debug(MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
        }

        public void Info(string message, object additionalInfo = null)
        {
            if (additionalInfo == null)
                _logger.Information(Message, message);
            else
                _logger.Information(MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
        }

        public void Warning(string message, Exception exception = null, object additionalInfo = null)
        {
            if (additionalInfo == null)
                _logger.Warning(exception, Message, message);
            else
                _logger.Warning(exception, MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
        }

        public void Error(string message, Exception exception = null, object additionalInfo = null)
        {
            if (additionalInfo == null)
                _logger.Error(exception, Message, message);
            else
                _logger.Error(exception, MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
        }

        public void Fatal(string message, Exception exception = null, object additionalInfo = null)
        {
            if (additionalInfo == null)
                _logger.Fatal(exception, Message, message);
            else
                _logger.Fatal(exception, MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
        }

        public void LogGracefulShutdown(string methodName)
        {
            Ensure.NotNullOrWhitespace(nameof(methodName), methodName);

            // Logs at Information level; for example, methodName Run gives "Run was canceled on
            // request".
            Info($"{methodName} was canceled on request");
        }

        #region Microsoft Additional overrides

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Only None is refused here; all other filtering is left to the host's minimum level
            // and Serilog's configured minimum.
            if (!IsEnabled(logLevel))
                return;

            // The formatter flattens the host's structured state into one string, so its named
            // values reach Serilog only as text.
            var message = formatter(state, exception);

            switch (logLevel)
            {
                case LogLevel.Information:
                    Info(message);
                    break;
                case LogLevel.Debug:
                    Debug(message);
                    break;
                case LogLevel.Error:
                    Error(message, exception);
                    break;
                case LogLevel.Warning:
                    Warning(message, exception);
                    break;
                case LogLevel.Critical:
                    Fatal(message, exception);
                    break;
                default:
                    Debug(message);
                    break;
            }
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel != LogLevel.None;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }
        #endregion
    }
}
