/*
 * Provides extension methods on IExtendedLogger that build the log text for package-manager runs,
 * command execution, version parsing and execution-environment discovery. Each method picks a
 * fixed severity (Error, Warning, Info or Debug) and formats its arguments into one message. The
 * methods that take an optional extra message append it through CreateMessage, and some pass an
 * exception or extra object through to the logger. ExecutionEnvironmentInfo is the one method with
 * branching. It writes a separate debug line for each piece of version data that is present.
 */
using System;
using System.Runtime.CompilerServices;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.PackageManagersDomain.Extensions;

public static class LoggerExtensions {
    /// <summary>
    /// When name is null, callerName is used instead. The compiler fills callerName with the
    /// calling member's name, and "unknown" only appears if a caller passes null explicitly. For
    /// example, ("npm", additionalMessage: "timeout") from a method Resolve logs "npm package
    /// manager failed in Resolve - timeout".
    /// </summary>
    public static void PackageManagerFailed(this IExtendedLogger logger,
        string packageManager,
        string name = null,
        [CallerMemberName] string callerName = "unknown",
        string additionalMessage = null,
        Exception exception = null) {
        logger.Warning(CreateMessage($"{packageManager} package manager failed in {name ?? callerName}", additionalMessage), exception);
    }

    public static void PackageManagerNotInstalled(this IExtendedLogger logger,
        string packageManager) {
        logger.Error($"{packageManager} package manager is not installed");
    }

    public static void PackageManagerFallback(this IExtendedLogger logger,
        string packageManager,
        string manifestFile) {
        logger.Info($"{packageManager} package manager could not resolve {manifestFile} in standard way, working with fallback logic");
    }


    public static void PackageManagerShouldNotResolve(this IExtendedLogger logger,
        string packageManager,
        string manifestFile) {
        logger.Debug($"{packageManager} package manager should not resolve {manifestFile}");
    }

    /// <summary>
    /// An explicit tool replaces the default "&lt;packageManager&gt; package manager" prefix. The "
    /// in &lt;directory&gt;" suffix is added only when directory is non-empty. For example, ("pip",
    /// "install", directory: "/src") gives "pip package manager executing command: install in
    /// /src".
    /// </summary>
    public static void PackageManagerExecutingCommand(this IExtendedLogger logger,
        string packageManager,
        string command,
        string tool = null,
        string directory = null,
        string additionalMessage = null,
        object additionalInfo = null) {
        string tooling = tool ?? $"{packageManager} package manager";
        logger.Debug(CreateMessage($"{tooling} executing command: {command}{(!string.IsNullOrEmpty(directory) ? $" in {directory}" : string.Empty)}", additionalMessage), additionalInfo);
    }

    /// <summary>
    /// Uses the same prefix and directory rules as PackageManagerExecutingCommand, and also logs at
    /// Debug level, with only the verb changed to "failed executing command".
    /// </summary>
    public static void PackageManagerExecutingCommandFailed(this IExtendedLogger logger,
        string packageManager,
        string command,
        string tool = null,
        string directory = null,
        string additionalMessage = null,
        object additionalInfo = null) {
        string tooling = tool ?? $"{packageManager} package manager";
        logger.Debug(CreateMessage($"{tooling} failed executing command: {command}{(!string.IsNullOrEmpty(directory) ? $" in {directory}" : string.Empty)}", additionalMessage), additionalInfo);
    }


    public static void ParseVersionFailed(this IExtendedLogger logger,
        string tool,
        object additionalInfo = null) {
        logger.Debug($"Failed parsing {tool} version.", additionalInfo);
    }

    /// <summary>
    /// Writes a line for each value pair only when both values are non-empty. A null or empty
    /// language suppresses all language lines, including the default, configuration and number
    /// lines.
    /// </summary>
    public static void ExecutionEnvironmentInfo(this IExtendedLogger logger,
        ExecutionEnvironment executionEnvironment,
        string packageManager,
        string packageManagerVersion,
        string additionalTool,
        string additionalToolVersion,
        string language,
        string languageVersion,
        string languageVersionDefault,
        string languageVersionConfiguration,
        string languageVersionNumber) {
        if (!string.IsNullOrEmpty(packageManager) && !string.IsNullOrEmpty(packageManagerVersion)) {
            logger.Debug($"{executionEnvironment} execution environment info: {packageManager} package manager version = {packageManagerVersion}");
        }

        if (!string.IsNullOrEmpty(additionalTool) && !string.IsNullOrEmpty(additionalToolVersion)) {
            logger.Debug($"{executionEnvironment} execution environment info: {additionalTool} additional tool version = {additionalToolVersion}");
        }

        // A known language with no version still produces a line, so a failed language-version
        // lookup remains visible in the log.
        if (!string.IsNullOrEmpty(language) && !string.IsNullOrEmpty(languageVersion)) {
            logger.Debug($"{executionEnvironment} execution environment info: {language} language version = {languageVersion}");
        } else if (!string.IsNullOrEmpty(language)) {
            logger.Debug($"{executionEnvironment} execution environment info: {language} language version configuration = unable to determine version");
        }

        if (!string.IsNullOrEmpty(language) && !string.IsNullOrEmpty(languageVersionDefault)) {
            logger.Debug($"{executionEnvironment} execution environment info: {language} language version default = {languageVersionDefault}");
        }

        // With a language but no configuration value, "no configuration" is logged. Every known
        // language therefore produces a configuration line.
        if (!string.IsNullOrEmpty(language) && !string.IsNullOrEmpty(languageVersionConfiguration)) {
            logger.Debug($"{executionEnvironment} execution environment info: {language} language version configuration = {languageVersionConfiguration}");
        } else if (!string.IsNullOrEmpty(language)) {
            logger.Debug($"{executionEnvironment} execution environment info: {language} language version configuration = no configuration");
        }

        if (!string.IsNullOrEmpty(language) && !string.IsNullOrEmpty(languageVersionNumber)) {
            logger.Debug($"{executionEnvironment} execution environment info: {language} language version number = {languageVersionNumber}");
        }
    }

    public static void ExecutionEnvironmentAdded(this IExtendedLogger logger,
        ExecutionEnvironment executionEnvironment) {
        logger.Info($"Execution environment: {executionEnvironment.Key} was added to resolution.");
    }

    public static void ExecutionEnvironmentNoFound(this IExtendedLogger logger) {
        logger.Warning("No execution environment was found.");
    }

    public static void ExecutionEnvironmentAnalyzerFailed(this IExtendedLogger logger,
        Exception exception = null) {
        logger.Debug("Failed execution environment analyzer.", exception);
    }

    /// <summary>
    /// Appends " - additionalMessage" only when it is non-empty. For example, ("a", null) returns
    /// "a" and ("a", "b") returns "a - b".
    /// </summary>
    private static string CreateMessage(string message, string additionalMessage) {
        return $"{message}{(!string.IsNullOrEmpty(additionalMessage) ? $" - {additionalMessage}" : string.Empty)}";
    }
}
