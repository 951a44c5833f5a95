/*
 * Writes uniform start, finish and failure log lines. Each line uses the explicit name when one is
 * given, or else the calling member's name that the compiler supplies. An optional detail is
 * appended after a dash. Start and finish log at Info, and failure logs at Warning with an
 * optional exception and extra info object.
 */
using Peldera.Logging.Abstractions.Interfaces;
using System.Runtime.CompilerServices;

namespace Peldera.SourceResolver.Infrastructure.Extensions
{
    public static class LoggerExtensions
    {
        public static void StartMessage(this IExtendedLogger logger, string? name = null, [CallerMemberName] string? callerName = "unknown", string? additionalMessage = null, object? additionalInfo = null)
        {
            var message = $"Started {name ?? callerName}";
            logger.Info(CreateMessage(message, additionalMessage), additionalInfo);
        }
        public static void FinishMessage(this IExtendedLogger logger, string? name = null, [CallerMemberName] string? callerName = "unknown", string? additionalMessage = null, object? additionalInfo = null)
        {
            var message = $"Finished {name ?? callerName}";
            logger.Info(CreateMessage(message, additionalMessage), additionalInfo);
        }

        public static void FailMessage(this IExtendedLogger logger, string? name = null, [CallerMemberName] string? callerName = "unknown", string? additionalMessage = null, object? additionalInfo = null, Exception? exception = null)
        {
            var message = $"{name ?? callerName} failed";
            logger.Warning(CreateMessage(message, additionalMessage), exception, additionalInfo);
        }

        private static string CreateMessage(string message, string? additionalMessage)
        {
            // Example: "Started Load" with detail "x" gives "Started Load - x"; a null or empty
            // detail leaves "Started Load" unchanged.
            return $"{message}{(!string.IsNullOrEmpty(additionalMessage) ? $" - {additionalMessage}" : "")}";
        }
    }
}
