/*
 * Builds uniform start, finish and failure log lines. Each line names either an explicit name or,
 * by default, the calling member, and can carry an optional suffix.
 */
using System.Runtime.CompilerServices;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Extensions;

public static class LoggerExtensions
{
    /// <summary>
    /// Example: called from Resolve with additionalMessage "npm", this logs "Started Resolve - npm"
    /// at Info level.
    /// </summary>
    public static void StartMessage(this IExtendedLogger logger, string? name = null, [CallerMemberName] string callerName = "unknown", string? additionalMessage = null, object? additionalInfo = null)
        => logger.Info(CreateMessage($"Started {name ?? callerName}", additionalMessage), additionalInfo);

    public static void FinishMessage(this IExtendedLogger logger, string? name = null, [CallerMemberName] string callerName = "unknown", string? additionalMessage = null, object? additionalInfo = null)
        => logger.Info(CreateMessage($"Finished {name ?? callerName}", additionalMessage), additionalInfo);

    /// <summary>
    /// Failures are logged as warnings, with the exception passed ahead of additionalInfo.
    /// </summary>
    public static void FailMessage(this IExtendedLogger logger, string? name = null, [CallerMemberName] string callerName = "unknown", string? additionalMessage = null, object? additionalInfo = null, Exception? exception = null)
        => logger.Warning(CreateMessage($"{name ?? callerName} failed", additionalMessage), exception, additionalInfo);

    /// <summary>
    /// A null or empty suffix adds nothing, so no trailing dash appears.
    /// </summary>
    private static string CreateMessage(string message, string? additionalMessage)
        => message + (!string.IsNullOrEmpty(additionalMessage) ? $" - {additionalMessage}" : "");
}
