/*
 * Runs npm commands for dependency resolution, taking the exact command lines from an
 * INpmCommandProvider chosen by npm major version. IsNpmInstalled reads the version and swaps in
 * the Npm6 or Npm7 provider from the keyed index. Every later call builds its command from that
 * provider and runs it in the provider's execution environment through ExecuteNpmCommand.
 * Lock-file generation and install append the npm-specific extra scan arguments.
 * GenerateDependencyTree lists dev and prod dependencies separately and merges them, narrowing
 * workspace output to the current package. Failures surface as domain exceptions with the command,
 * error and output attached.
 */
using System;
using Autofac.Features.Indexed;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using MongoDB.Driver.Core.Misc;
using Ensure = Peldera.Infra.Ensure;

namespace Peldera.SourceResolver.Npm.Services;

public class NpmCommandExecutor : INpmCommandExecutor, IExecutionEnvironmentInfoCommandExecutor
{
    /// <summary>
    /// Starts as the constructor's optional provider and is replaced by SetNpmCommandProvider.
    /// IsNodeInstalled and NpmVersion read its ExecutionEnvironment, so a provider has to be in
    /// place before they run.
    /// </summary>
    private INpmCommandProvider _npmCommandProvider = null!;
    /// <summary>
    /// Keyed by provider class name, since SetNpmCommandProvider looks providers up with nameof.
    /// </summary>
    private readonly IIndex<string, INpmCommandProvider> _npmCommandProviders;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IJsonFileParser _jsonParser;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;

    private const string CommandGetPackageLockConfigValue = "config get package-lock";
    private const string CommandGetPackageLockFolder = "ls -ps";
    private const string FlagGetVersion = "--version";
    /// <summary>
    /// Group 1 captures the host named in a git lookup failure; ParseCreatePackageLockFileError
    /// tries this pattern before the registry one.
    /// </summary>
    private const string PrivateArtifactoryGitNotFoundErrorRegex = "fatal: unable to look up (.*?) \\(port";
    /// <summary>
    /// Group 1 captures the target named in a failed npm request.
    /// </summary>
    private const string PrivateArtifactoryNotFoundErrorRegex = "request to (.*?) failed, reason:";

    private const string PackageManager = "Npm";

    public NpmCommandExecutor(
        IIndex<string, INpmCommandProvider> npmCommandProviders,
        IScanArgumentsProvider scanArgumentsProvider,
        ICommandExecutor commandExecutor,
        IJsonFileParser jsonParser,
        IExtendedLogger logger,
        IFileSystem fileSystem,
        INpmCommandProvider? npmCommandProvider = null)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _npmCommandProviders = npmCommandProviders;
        _npmCommandProvider = npmCommandProvider!;
        _commandExecutor = commandExecutor;
        _jsonParser = jsonParser;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var npmVersionOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, "npm --version");

        // A failed command yields an empty version string, while unparsable output yields "0.0.0"
        // through ParseToolVersion.
        var npmVersion = npmVersionOutput is not null
            ? ParseToolVersion(PackageManager, npmVersionOutput).ToString()
            : string.Empty;

        return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager, npmVersion);
    }

    public async Task<bool> IsNodeInstalled()
    {
        _logger.PackageManagerExecutingCommand(PackageManager, "node --version");
        // The check runs in the current provider's environment, not in one chosen by the caller.
        var result = await _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(string.Empty, "node --version", _npmCommandProvider.ExecutionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.General));
        if (!result)
        {
            _logger.PackageManagerExecutingCommandFailed(PackageManager, "node --version");
        }

        return result;
    }

    public async Task<bool> IsNpmInstalled(string npmPath)
    {
        var packageVersion = await NpmVersion(npmPath);

        if (packageVersion == null)
        {
            return false;
        }

        // Selects the provider for all later commands; e.g. npm 8.19.2 has major 8 and gets the
        // Npm7 provider.
        SetNpmCommandProvider(packageVersion.Major);

        return true;
    }

    public async Task<Models.PackageVersion> NpmVersion(string npmPath)
    {
        var command = $"{npmPath} {FlagGetVersion}";

        // Runs in the environment of whatever provider is current, before IsNpmInstalled switches
        // it.
        var npmVersion = await GetToolVersionOutput(_npmCommandProvider.ExecutionEnvironment, PackageManager, command);
        if (npmVersion is null)
        {
            // Null signals a failed command, and IsNpmInstalled relies on this check.
            return null!;
        }

        // npmPath serves only as the tool name in the parse-failure log. Unparsable output becomes
        // 0.0, which SetNpmCommandProvider maps to the Npm6 provider.
        var parsedVersion = ParseToolVersion(npmPath, npmVersion);

        return new Models.PackageVersion(parsedVersion.Major, parsedVersion.Minor);
    }

    /// <summary>
    /// Any major up to 6, including 0 from a failed parse, maps to Npm6; every higher major maps to
    /// Npm7.
    /// </summary>
    private void SetNpmCommandProvider(int version) => _npmCommandProvider = version <= 6 ? _npmCommandProviders[nameof(Npm6CommandProvider)] : _npmCommandProviders[nameof(Npm7CommandProvider)];

    public async Task<bool> GetPackageLockConfigValue(string npmPath, string dirPath)
    {
        var command = $"{npmPath} {CommandGetPackageLockConfigValue}";
        var processOutput = await ExecuteNpmCommand(dirPath, command);

        if (processOutput.ExitCode != 0)
        {
            throw new PrerequisiteException("Could not get package-lock config value", ResolvingModuleType.Npm, command,
                processOutput.Error, processOutput.Output);
        }

        // Case and surrounding whitespace are ignored, so "True" followed by a newline gives true;
        // any other text, including empty output, gives false.
        return processOutput.Output.Trim().ToLower() == "true";
    }

    public async Task GeneratePackageLockFile(string npmPath, string dirPath, string? configFilePath = null)
    {
        var command = _npmCommandProvider.BuildPackageLockFileFormatCommand(npmPath);

        // Fills the provider's {0} slot, e.g. Npm6 with a config path gives "npm install
        // --package-lock-only --ignore-scripts --userconfig <path>". With no path the slot becomes
        // empty.
        command = string.Format(command, GenerateConfigurationFileFlag(configFilePath));

        // Extra npm scan arguments go at the end; when none exist the command only gains a
        // trailing space.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out var npmAdditionalScanArguments);
        command = $"{command} {npmAdditionalScanArguments}";

        var processOutput = await ExecuteNpmCommand(dirPath, command);

        if (processOutput.ExitCode != 0)
        {
            // Any nonzero exit throws, and the exception type is chosen from the error text.
            throw ParseCreatePackageLockFileError(processOutput, command);
        }
    }

    public async Task RunInstallCommand(string npmPath, string dirPath, string? configFilePath = null)
    {
        var command = _npmCommandProvider.BuildInstallDependenciesCommandFormatCommand(npmPath);
        // Unlike GenerateConfigurationFileFlag, an empty config path also counts as absent here.
        command = GenerateNpmInstallCommand(command, configFilePath);

        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out var npmAdditionalScanArguments);
        command = $"{command} {npmAdditionalScanArguments}";

        var processOutput = await ExecuteNpmCommand(dirPath, command);

        // Exit codes 0 and 1 are both accepted; any other code throws.
        if (processOutput.ExitCode != 0 && processOutput.ExitCode != 1)
        {
            throw new InstallDependenciesFailureException("Could not install dependencies in NpmService",
                ResolvingModuleType.Npm, command, processOutput.Error, processOutput.Output);
        }
    }

    public async Task<NpmListResult> GenerateDependencyTree(string npmPath, string dirPath, bool hasWorkspaces, bool isWorkspace, bool isPackageLockNotAllowed)
    {
        Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);

        // Both listings use the same provider; the dev listing runs first, then the prod listing.
        var devNpmListResult = await GetDependencies(dirPath, _npmCommandProvider.BuildDependencyTreeJsonCommand(npmPath, hasWorkspaces, isWorkspace, isPackageLockNotAllowed, true), isWorkspace);
        var npmListResult = await GetDependencies(dirPath, _npmCommandProvider.BuildDependencyTreeJsonCommand(npmPath, hasWorkspaces, isWorkspace, isPackageLockNotAllowed), isWorkspace);

        if (devNpmListResult?.Dependencies is null)
        {
            return npmListResult;
        }

        // Every dev entry is flagged Dev, but TryAdd keeps the prod entry when a name appears in
        // both, so a package that also appears in the prod listing stays non-dev.
        foreach (var (key, value) in devNpmListResult.Dependencies)
        {
            value.Dev = true;
            npmListResult.Dependencies.TryAdd(key, value);
        }

        return npmListResult;
    }

    public async Task<bool> IsSignaturesVerified(string npmPath, string dirPath)
    {
        string? command = null;
        try
        {
            // On Npm6 this throws NotImplementedException, so command is still null in the catch
            // and the log falls back to a fixed text.
            command = _npmCommandProvider.BuildAuditSignaturesCommand(npmPath);
        }
        catch (NotImplementedException)
        {
            _logger.PackageManagerExecutingCommandFailed(PackageManager, command ?? "npm audit signatures", dirPath, "Not implemented for current version");
            return false;
        }

        var processOutput = await ExecuteNpmCommand(dirPath, command);

        // Only the executor's success flag matters; the output text is not inspected.
        return processOutput.Success;
    }

    public async Task<string> GetPackageLockFolder(string npmPath, string dirPath)
    {
        var command = $"{npmPath} {CommandGetPackageLockFolder}";

        var processOutput = await ExecuteNpmCommand(dirPath, command);
        // With no output the result is an empty string; otherwise it is the first non-empty line
        // of the output.
        if (processOutput is null || processOutput.Output.IsNullOrEmpty())
        {
            return string.Empty;
        }

        return processOutput.Output
                            .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault()!;
    }

    /// <summary>
    /// Logs before running and, on failure, logs the error, output and exit code. The result is
    /// returned either way, so callers decide which exit codes are fatal.
    /// </summary>
    private async Task<CommandResult> ExecuteNpmCommand(string workingDirectory, string command)
    {
        _logger.PackageManagerExecutingCommand(PackageManager, command, workingDirectory);
        var processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, _npmCommandProvider.ExecutionEnvironment));

        if (!processOutput.Success)
        {
            _logger.PackageManagerExecutingCommandFailed(PackageManager, command, workingDirectory,
                additionalInfo: new { processOutput.Error, processOutput.Output, processOutput.ExitCode });
        }

        return processOutput;
    }

    /// <summary>
    /// Only null counts as absent; an empty path still produces a bare --userconfig flag.
    /// </summary>
    private static string GenerateConfigurationFileFlag(string? configFilePath = null)
    {
        if (configFilePath == null)
        {
            return "";
        }

        return $"--userconfig {configFilePath}";
    }

    private static Exception ParseCreatePackageLockFileError(CommandResult processOutput, string command)
    {
        var errorMessage = "Failed to create package lock file";

        // The git lookup pattern is tried first. The registry request pattern is tried only when
        // it misses, and when both miss a generic install failure is returned.
        var matchOfGitNotFoundHost = Regex.Match(processOutput.Error, PrivateArtifactoryGitNotFoundErrorRegex);
        if (!matchOfGitNotFoundHost.Success)
        {
            var matchOfHostNotFound = Regex.Match(processOutput.Error, PrivateArtifactoryNotFoundErrorRegex);

            if (!matchOfHostNotFound.Success)
            {
                return new InstallDependenciesFailureException(errorMessage, ResolvingModuleType.Npm,
                    command, processOutput.Error, processOutput.Output);
            }

            // Regex.Match returns only the first match, so group 1 holds one capture and one host
            // is named. For example, error text "request to X failed, reason: ..." adds the line
            // "Can't access host: X".
            var ipNotFound = matchOfHostNotFound.Groups[1].Captures
                .Select(x => $"Can't access host: {x.Value}");

            return new PrivateArtifactoryInaccessibleException($"{errorMessage} {Environment.NewLine} {string.Join(Environment.NewLine, ipNotFound)}", ResolvingModuleType.Npm,
                command, processOutput.Error, processOutput.Output);
        }

        // The git case has the same shape: "fatal: unable to look up H (port ..." yields "Can't
        // access host: H".
        var githubNotFoundError = matchOfGitNotFoundHost.Groups[1].Captures
            .Select(x => $"Can't access host: {x.Value}");

        return new PrivateArtifactoryInaccessibleException($"{errorMessage} {Environment.NewLine} {string.Join(Environment.NewLine, githubNotFoundError)}",
            ResolvingModuleType.Npm, command, processOutput.Error, processOutput.Output);
    }

    private async Task<NpmListResult> GetDependencies(string dirPath, string command, bool isWorkspace)
    {
        var processOutput = await ExecuteNpmCommand(dirPath, command);

        // Exit code 1 is tolerated, so its output is still parsed as the tree.
        if (processOutput.ExitCode != 0 && processOutput.ExitCode != 1)
        {
            throw new BuildDependenciesHierarchyException("Failed to generate npm dependency tree", ResolvingModuleType.Npm,
                command, processOutput.Error, processOutput.Output);
        }

        var npmListResult = _jsonParser.ParseString<NpmListResult>(processOutput.Output);
        // The folder name of dirPath is compared with the top-level keys to detect a listing
        // wrapped under the project itself.
        var manifestFolderName = _fileSystem.Path.GetFileName(dirPath) ?? string.Empty;

        // When the only top-level entry is named after the folder, its children become the result,
        // and any self-entry among them is removed.
        if (npmListResult.Dependencies.Count == 1 && npmListResult.Dependencies.TryGetValue(manifestFolderName, out var manifestDependency))
        {
            npmListResult.Dependencies = manifestDependency!.Dependencies;
            npmListResult.Dependencies.Remove(manifestFolderName);
        }

        // Non-workspace listings and empty results are returned as parsed.
        if (!isWorkspace || !npmListResult.Dependencies.Any())
        {
            return npmListResult;
        }

        // in workspace, `npm ls <DEPENDENCY>` output `dependency { <dependency_packages>: } workspaces { <workspace>:}`
        // workspaces key may appear in other locations inside the `dependency` node
        var currentWorkspace = npmListResult.Dependencies.Values.FirstOrDefault(d =>
        {
            // Only entries resolved from a local file: path can be the current workspace.
            if (d.Resolved.IsNullOrEmpty() || !d.Resolved.Contains("file:"))
            {
                return false;
            }

            var resolvedPath = d.Resolved.Replace("file:", string.Empty);
            // The path is relative to the package's link under node_modules: resolved from the root it keeps the folders that end the workspace's path
            resolvedPath = _fileSystem.Path.Combine(_fileSystem.Path.GetFullPath(resolvedPath, _fileSystem.Path.GetPathRoot(dirPath)!), "package.json");
            // Example: dirPath /repo/packages/a with resolved file:../packages/a gives
            // /packages/a/package.json. That is a suffix of /repo/packages/a/package.json, so this
            // entry is chosen.
            return _fileSystem.Path.Combine(dirPath, "package.json").EndsWith(resolvedPath);
        });

        // If no entry matches, the whole listing is kept.
        if (currentWorkspace is not null)
        {
            npmListResult.Dependencies = currentWorkspace.Dependencies;
        }

        return npmListResult;

    }

    /// <summary>
    /// Fills the {0} slot with "--userconfig &lt;path&gt; ", trailing space included, or with
    /// nothing.
    /// </summary>
    private static string GenerateNpmInstallCommand(string installDependenciesCommandFormat, string? configFilePath = null)
    {
        var configurationFileFlag = "";
        if (!configFilePath.IsNullOrEmpty())
        {
            configurationFileFlag += $"--userconfig {configFilePath} ";
        }

        return string.Format(installDependenciesCommandFormat, configurationFileFlag);
    }

    /// <summary>
    /// Same probe as in the Lerna executor: empty working directory, the general timeout, output on
    /// success and null after a logged failure.
    /// </summary>
    private async Task<string?> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string? tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);

        var commandResult = await _commandExecutor.ExecuteCommand(
            new CommandRequest(string.Empty, command, executionEnvironment), 
            new CommandExecutionTimeout(CommandExecutionTimeoutType.General));

        if (commandResult.Success)
        {
            return commandResult.Output;
        }

        _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
        return null;
    }

    /// <summary>
    /// Parse failures, including null input, are logged and turned into 0.0.0 rather than thrown,
    /// so callers always get a version.
    /// </summary>
    private SemanticVersion ParseToolVersion(string tool, string? input)
    {
        try
        {
            return SemanticVersion.Parse(input);
        }
        catch (Exception ex)
        {
            _logger.ParseVersionFailed(tool, ex);
            return new SemanticVersion(0, 0, 0);
        }

    }
}
