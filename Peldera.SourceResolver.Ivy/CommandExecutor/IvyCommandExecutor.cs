/*
 * Runs Ant commands for Ivy projects through the shared command executor. A version probe ("ant
 * -version") backs both the availability check and the environment info, whose Ant version is
 * parsed from the probe output or left empty when the probe fails. Report generation runs "ant
 * -file" from the build file's own directory with the chosen target and any Ivy extra scan
 * arguments, passes proxy settings as ANT_OPTS when present, and throws
 * InstallDependenciesFailureException on a non-zero exit code.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

namespace Peldera.SourceResolver.Ivy.CommandExecutor;

public sealed class IvyCommandExecutor(
    IExtendedLogger logger,
    ICommandExecutor commandExecutor,
    IProxyBuilder proxyBuilder,
    IScanArgumentsProvider scanArgumentsProvider,
    System.IO.Abstractions.IFileSystem fileSystem)
    : IIvyCommandExecutor
{
    /// <summary>
    /// Captures the text between "Apache Ant(TM) version " and " compiled", so a line "Apache
    /// Ant(TM) version X compiled on ..." yields X.
    /// </summary>
    private static readonly Regex ParsePackageManagerVersionRegex =
        new("Apache\\sAnt\\(TM\\)\\sversion\\s(?<version>.*)\\scompiled", RegexOptions.Compiled);

    /// <summary>
    /// The placeholders are the build file name, the target name and the extra arguments, in that
    /// order.
    /// </summary>
    private const string BuildCommand = "ant -file {0} {1} {2}";
    private const string CheckAvailable = "ant -version";
    private const string PackageManager = "Ivy";
    private const string Tool = "Ant";
    private readonly IScanArguments _scanArguments = scanArgumentsProvider.GetScanArguments();

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var output = await GetToolVersionOutput(executionEnvironment, CheckAvailable, Tool);
        // A failed probe gives null output, and the Ant version is then recorded as an empty
        // string.
        var version = output is { } ? ToolVersionParser.ParseToolVersion(logger, Tool, output, ParsePackageManagerVersionRegex) : string.Empty;
        return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager).WithAdditionalToolInfo(Tool, version);
    }

    public async Task<bool> IsIvyAvailable()
    {
        // Availability means "ant -version" exited successfully in the Ivy environment; the output
        // itself is ignored.
        return await GetToolVersionOutput(ExecutionEnvironment.Ivy, CheckAvailable) is { };
    }

    public async Task GenerateReportFiles(string baseDirectory, string buildFileRelativePath)
    {
        await ExecuteGenerateReportFiles(
            baseDirectory,
            buildFileRelativePath,
            "generateIvyReportsForDependencyScan");
    }

    public async Task GenerateReportFiles(string baseDirectory, string buildFileRelativePath, string reportGenerationTargetName)
    {
        await ExecuteGenerateReportFiles(
            baseDirectory,
            buildFileRelativePath,
            reportGenerationTargetName);
    }

    private async Task ExecuteGenerateReportFiles(
        string baseDirectory,
        string buildFileRelativePath,
        string reportGenerationTargetName)
    {
        // For "sub/build.xml" under base "/repo" Ant runs in "/repo/sub"; for "build.xml" the
        // empty directory part leaves just "/repo".
        var buildFileParentDir = fileSystem.Path.Combine(baseDirectory, fileSystem.Path.GetDirectoryName(buildFileRelativePath) ?? "");
        var proxyCertificateArg = proxyBuilder.GetProxy(_scanArguments.Proxies, true);
        var commandEnvironmentVariables = string.IsNullOrEmpty(proxyCertificateArg) ? 
            null : 
            new Dictionary<string, string> { { "ANT_OPTS", proxyCertificateArg } };
        // With no Ivy extra arguments configured, extraArguments stays null and string.Format
        // renders it as empty, e.g. "ant -file build.xml generateIvyReportsForDependencyScan "
        // with a trailing space.
        _scanArguments.AdditionalScanArguments.TryGetValue(Infrastructure.DependencyType.Ivy, out var extraArguments);
        var buildCommand = string.Format(
            BuildCommand,
            fileSystem.Path.GetFileName(buildFileRelativePath),
            reportGenerationTargetName,
            extraArguments);
        var commandResult = commandEnvironmentVariables.IsNullOrEmpty() 
            ? await commandExecutor.ExecuteCommand(
                new CommandRequest(buildFileParentDir, buildCommand, ExecutionEnvironment.Ivy))
            : await commandExecutor.ExecuteCommand(
                new CommandRequest(buildFileParentDir, buildCommand, commandEnvironmentVariables, ExecutionEnvironment.Ivy));
        // The exception carries the command's error and output streams for the caller to report.
        if (commandResult.ExitCode != 0)
        {
            throw new InstallDependenciesFailureException(
                $"Failed to run \"{buildCommand}\" command",
                ResolvingModuleType.Ivy,
                BuildCommand,
                commandResult.Error,
                commandResult.Output);
        }
    }

    /// <summary>
    /// Runs from an empty working directory with a medium timeout and logs both the attempt and any
    /// failure. It returns the output on success and null otherwise, so callers test for null
    /// instead of catching.
    /// </summary>
    private async Task<string?> GetToolVersionOutput(
        ExecutionEnvironment executionEnvironment,
        string command,
        string? tool = default)
    {
        logger.PackageManagerExecutingCommand(PackageManager, command, tool);
        var commandResult = await commandExecutor.ExecuteCommand(
            new CommandRequest(string.Empty, command, executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Medium));
        if (commandResult.Success)
        {
            return commandResult.Output;
        }

        logger.PackageManagerExecutingCommandFailed(PackageManager, command, tool);
        return default;
    }
}
