/*
 * Builds and runs the command lines the NuGet resolver needs: version probes for dotnet and the
 * nuget CLI, `dotnet --info`, an msbuild query for the project assets file path, and restore
 * commands in both `nuget restore` and `dotnet restore` form. Every command goes through the
 * injected ICommandExecutor. The scan arguments are read once, at construction, and supply the
 * optional nuget CLI path, the proxy list and extra arguments. The Get*InstallCommand methods only
 * build strings, which callers then run through InstallCommand or RunFallbackInstallCommand. File
 * paths pass through PathUtil.SanitizeFilePath for the current operating system before they enter
 * a command line.
 */
using System.Text;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.Nuget.Services;

public sealed class NugetCommandExecutor : INugetCommandExecutor, IExecutionEnvironmentInfoCommandExecutor
{
    private readonly IExtendedLogger _logger;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArguments _scanArguments;
    /// <summary>
    /// Written by CheckNugetCliExists with the result of its latest probe.
    /// </summary>
    private bool _isNugetPresent;

    private const string NugetCheckCommand = "nuget";
    private const string NugetRestoreCommandFormat = "{0} restore";

    private const string Dotnet = ".NET";
    private const string DotnetVersionCommand = "dotnet --version";
    private const string AssetsPathCommand = "dotnet msbuild -nologo -getproperty:ProjectAssetsFile {0}";
    private const string PackageManager = "Nuget";

    public NugetCommandExecutor(
        IExtendedLogger logger, 
        ICommandExecutor commandCommandExecutor, 
        IOperatingSystemProvider operatingSystemProvider, 
        IScanArgumentsProvider scanArgumentsProvider)
    {
        _logger = logger;
        _commandExecutor = commandCommandExecutor;
        _operatingSystemProvider = operatingSystemProvider;
        // Fetched once here and reused by every later call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        // The nuget probe is the bare executable with no arguments, either the configured CLI path
        // or "nuget"; the parser reads whatever that prints.
        string nugetVersionCommand = GetNugetExecutable();
        
        // A failed command gives null, which becomes an empty language version. The `??` below
        // also covers a null result from the parser.
        var dotnetVersion = await GetToolVersionOutput(executionEnvironment, PackageManager, DotnetVersionCommand, tool: Dotnet);
        var versionDotnet = dotnetVersion is not null
            ? ToolVersionParser.ParseToolVersion(_logger, Dotnet, dotnetVersion)
            : string.Empty;
        
        var nugetOutputCommand = await GetToolVersionOutput(executionEnvironment, PackageManager, nugetVersionCommand);
        var versionPackageManager = nugetOutputCommand is not null
            ? ToolVersionParser.ParseToolVersion(_logger, PackageManager, nugetOutputCommand)
            : string.Empty;

        return ExecutionEnvironmentInfo.Empty
            .WithPackageManagerInfo(PackageManager, versionPackageManager ?? string.Empty)
            .WithLanguageInfo(Dotnet, versionDotnet ?? string.Empty);
    }

    public async Task<string> GetAssetsPath(string directory, ExecutionEnvironment executionEnvironment, string relativeFilePath)
    {
        // Only the file name reaches msbuild, so `directory` must contain the project file.
        // Example: "src/App/App.csproj" becomes "dotnet msbuild -nologo
        // -getproperty:ProjectAssetsFile App.csproj". Output is trimmed to drop the trailing
        // newline; a failed run returns an empty string.
        var filename = Path.GetFileName(relativeFilePath);
        var request = new CommandRequest(directory, string.Format(AssetsPathCommand, filename), executionEnvironment);
        var result = await _commandExecutor.ExecuteCommand(request);

        return result.Success ? result.Output.Trim() : string.Empty;
    }

    public async Task<CommandResult> RunFallbackInstallCommand(string workingDirectory, string installCommand, ExecutionEnvironment executionEnvironment) => 
            await _commandExecutor.ExecuteCommand(new(workingDirectory, installCommand, executionEnvironment));
    
    /// <summary>
    /// The environment variables are passed only when proxies are configured; with no proxies they
    /// are ignored and the command runs with the executor's default environment.
    /// </summary>
    public async Task<CommandResult> InstallCommand(string workingDirectory, string installCommand,IDictionary<string, string> environmentVariables, ExecutionEnvironment executionEnvironment) =>
        await (_scanArguments.Proxies.IsNullOrEmpty()
            ? _commandExecutor.ExecuteCommand(new(workingDirectory, installCommand, executionEnvironment))
            : _commandExecutor.ExecuteCommand(new(workingDirectory, installCommand, environmentVariables, executionEnvironment)));

    private string GetNugetExecutable()
    {
        // A whitespace-only configured path counts as unset.
        if (!string.IsNullOrWhiteSpace(_scanArguments.NugetCliPath))
        {
            return PathUtil.SanitizeFilePath(_operatingSystemProvider, _scanArguments.NugetCliPath);
        }

        return NugetCheckCommand;
    }
    
    private string GenerateNugetRestoreCommand(string fullFilePath, string lockFilePath, string configFilePath)
    {
        // Before sanitizing, config "nuget.config", lock "packages.lock.json" and project
        // "App.csproj" give "nuget restore -ConfigFile nuget.config -Force -NonInteractive
        // -ForceEnglishOutput -ForceEvaluate -UseLockFile -LockFilePath packages.lock.json
        // App.csproj".
        var command = new StringBuilder(string.Format(NugetRestoreCommandFormat, GetNugetExecutable()));

        if (!string.IsNullOrEmpty(configFilePath))
        {
            command.Append($" -ConfigFile {PathUtil.SanitizeFilePath(_operatingSystemProvider, configFilePath)}");
        }

        command.Append(" -Force -NonInteractive -ForceEnglishOutput -ForceEvaluate");
        command.Append($" -UseLockFile -LockFilePath {PathUtil.SanitizeFilePath(_operatingSystemProvider, lockFilePath)}");
        command.Append($" {PathUtil.SanitizeFilePath(_operatingSystemProvider, fullFilePath)}");

        return command.ToString();
    }

    public async Task<bool> CheckNugetCliExists(string workingDirectory, ExecutionEnvironment executionEnvironment)
    {
        // The probe result is stored in the field as well as returned.
        _isNugetPresent = await IsNuGetAvailable(workingDirectory, executionEnvironment);
        return _isNugetPresent;
    }
    
    public string GetNugetInstallCommand(string fullFilePath, string lockFilePath, string configFilePath)
    {
        // When the key is absent, TryGetValue leaves ExtraArguments null, which interpolates as
        // nothing; Trim then removes the space left at the end.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.ExtraArgument, out var ExtraArguments);
        return $"{GenerateNugetRestoreCommand(fullFilePath, lockFilePath, configFilePath)} {ExtraArguments}".Trim();
    }
    
    public string GetInstallCommand(string fullFilePath, string lockFilePath, string configFilePath)
    {
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.ExtraArgument, out var ExtraArguments);
        return $"{GenerateDotnetRestoreCommand(fullFilePath, lockFilePath, configFilePath)} {ExtraArguments}".Trim();
    }

    private string GenerateDotnetRestoreCommand(string fullFilePath, string lockFilePath, string configFilePath)
    {
        var command = new StringBuilder();
        // The config option comes first and ends in a space, so the fixed flags that follow stay
        // separated.
        if (!string.IsNullOrEmpty(configFilePath))
        {
            var sanitizedConfigFilePath = PathUtil.SanitizeFilePath(_operatingSystemProvider, configFilePath);
            command.Append($"--configfile {sanitizedConfigFilePath} ");
        }

        command.Append(
            $"--ignore-failed-sources" +
            $" --no-dependencies" +
            $" --force-evaluate" +
            $" /p:EnableWindowsTargeting=true" +
            " --use-lock-file" +
            $" --lock-file-path {PathUtil.SanitizeFilePath(_operatingSystemProvider, lockFilePath)}" +
            $" {PathUtil.SanitizeFilePath(_operatingSystemProvider, fullFilePath)}");

        // Shape: "dotnet restore [--configfile cfg ]--ignore-failed-sources --no-dependencies
        // --force-evaluate /p:EnableWindowsTargeting=true --use-lock-file --lock-file-path lock
        // project".
        return $"dotnet restore {command}";
    }

    public async Task<bool> IsInstalled(ExecutionEnvironment executionEnvironment)
    {
        // Only whether the command succeeds matters; the version text is discarded. Log entries
        // are labelled "dotnet" here, not "Nuget".
        return await GetToolVersionOutput(executionEnvironment, "dotnet", DotnetVersionCommand) is not null;
    }

    public async Task<bool> IsNugetInstalled(ExecutionEnvironment executionEnvironment)
    {
        var nugetCommand = GetNugetExecutable();
        return await GetToolVersionOutput(executionEnvironment, PackageManager, nugetCommand) is not null;
    }

    public Task<CommandResult> GetDotNetInfo(ExecutionEnvironment executionEnvironment) =>
        _commandExecutor.ExecuteCommand(new(string.Empty, "dotnet --info", executionEnvironment), new (CommandExecutionTimeoutType.Base));

    private async Task<string?> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string? tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);
        // On success, the raw output is returned. On failure, the failure is logged and null is
        // returned, so callers can tell a failed probe from empty output.
        var outputCommand = await _commandExecutor.ExecuteCommand(new(string.Empty, command, executionEnvironment), new (CommandExecutionTimeoutType.Base));

        if (outputCommand.Success)
        {
            return outputCommand.Output;
        }

        _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
        return null;
    }

    private async Task<bool> IsNuGetAvailable(string workingDirectory, ExecutionEnvironment executionEnvironment)
    {
        string nugetCommand = GetNugetExecutable();
        var output = await _commandExecutor.ExecuteCommand(new(workingDirectory, nugetCommand, executionEnvironment), new (CommandExecutionTimeoutType.Base));
        // Checks ExitCode rather than Success, and runs the executable with no arguments in the
        // given directory; only exit code 0 counts as available.
        return output != null && output.ExitCode == 0;
    }
}
