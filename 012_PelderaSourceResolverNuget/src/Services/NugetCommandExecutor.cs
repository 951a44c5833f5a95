/*
 * Builds and runs NuGet-related shell commands through the shared command executor. It provides
 * availability checks, restore command strings for both the nuget CLI and dotnet restore, and
 * install runs. The nuget executable is the configured CLI path after sanitizing, or the bare word
 * "nuget". Both restore builders append any extra NuGet scan arguments and trim the result. The
 * nuget availability result is cached per instance after its first check.
 */
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using System.Text;

namespace Peldera.SourceResolver.Nuget.Services;

public sealed class NugetCommandExecutor : INugetCommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArguments _scanArguments;
    /// <summary>
    /// This stays null until the first CheckNugetCliExists call; later calls reuse the cached
    /// value, even when they pass a different working directory.
    /// </summary>
    private bool? _isNugetPresent;

    public NugetCommandExecutor(ICommandExecutor commandCommandExecutor, IOperatingSystemProvider operatingSystemProvider,
        IScanArgumentsProvider scanArgumentsProvider)
    {
        _commandExecutor = commandCommandExecutor;
        _operatingSystemProvider = operatingSystemProvider;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    private const string NugetCheckCommand = "nuget";
    private const string NugetRestoreCommandFormat = "{0} restore";

    public async Task<bool> IsNuGetAvailable(string workingDirectory)
    {
        var command = GetNugetExecutable();
        var commandResults = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command));
        // A null result or a nonzero exit code from running the executable with no arguments
        // counts as unavailable.
        return commandResults != null && commandResults.ExitCode == 0;
    }

    public async Task<CommandResult> RunFallbackInstallCommand(string workingDirectory, string installCommand)
    {
        return await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
    }

    public async Task<CommandResult> InstallCommand(string workingDirectory, string installCommand, IDictionary<string, string>? environmentVariables)
    {
        // Environment variables are passed on only when proxies are configured; otherwise they are
        // dropped.
        if (_scanArguments.Proxies.IsNullOrEmpty())
        {
            return await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
        }

        return await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand, environmentVariables));
    }

    private string GetNugetExecutable() => !string.IsNullOrWhiteSpace(_scanArguments.NugetCliPath) ? PathUtil.SanitizeFilePath(_operatingSystemProvider, _scanArguments.NugetCliPath) : NugetCheckCommand;

    private string GenerateNugetRestoreCommand(string fullFilePath, string lockFilePath, string? nugetConfigPath = null)
    {
        // The parts come in this order: executable, restore, an optional -ConfigFile, the fixed
        // flags, the lock file, and the manifest path last.
        var command = new StringBuilder(string.Format(NugetRestoreCommandFormat, GetNugetExecutable()));
        if (!string.IsNullOrEmpty(nugetConfigPath))
        {
            command.Append($" -ConfigFile {PathUtil.SanitizeFilePath(_operatingSystemProvider, nugetConfigPath)}");
        }

        command.Append(" -Force -NonInteractive -ForceEnglishOutput -ForceEvaluate");
        command.Append($" -UseLockFile -LockFilePath {PathUtil.SanitizeFilePath(_operatingSystemProvider, lockFilePath)}");
        command.Append($" {PathUtil.SanitizeFilePath(_operatingSystemProvider, fullFilePath)}");

        return command.ToString();
    }

    public async Task<bool> CheckNugetCliExists(string workingDirectory)
    {
        // The ??= operator runs the check only while the cache is null.
        _isNugetPresent ??= await IsNuGetAvailable(workingDirectory);
        return _isNugetPresent.Value;
    }

    public string GetNugetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath)
    {
        // If there are no extra arguments the value stays null; the concatenation then leaves a
        // trailing space, which Trim removes.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Nuget, out var additionalScanArgumentsForNuget);

        return (GenerateNugetRestoreCommand(fullFilePath, lockFilePath, nugetConfigPath) + " " + additionalScanArgumentsForNuget).Trim();
    }

    public string GetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath)
    {
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Nuget, out var additionalScanArgumentsForNuget);
        return (GenerateDotnetRestoreCommand(fullFilePath, lockFilePath, nugetConfigPath) + " " + additionalScanArgumentsForNuget).Trim();
    }

    private string GenerateDotnetRestoreCommand(string fullFilePath, string lockFilePath, string? nugetConfigPath = null)
    {
        var commandArguments = string.Empty;
        if (!string.IsNullOrEmpty(nugetConfigPath))
        {
            commandArguments += "--configfile " + PathUtil.SanitizeFilePath(_operatingSystemProvider, nugetConfigPath) + " ";
        }

        // This produces "dotnet restore", an optional --configfile, the fixed flags, the lock file
        // path, and the manifest path last.
        commandArguments += "--ignore-failed-sources --no-dependencies --force-evaluate --use-lock-file --lock-file-path " + PathUtil.SanitizeFilePath(_operatingSystemProvider, lockFilePath)
                            + " " + PathUtil.SanitizeFilePath(_operatingSystemProvider, fullFilePath);
        return $"dotnet restore {commandArguments}";
    }

    public Task<bool> IsInstalled()
    {
        // This checks only that "dotnet --version" succeeds; it does not look for nuget.
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest("dotnet --version"));
    }

    public Task<bool> IsNugetInstalled()
    {
        // Unlike CheckNugetCliExists, this runs the nuget executable on every call, with no
        // caching.
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(GetNugetExecutable()));
    }
}
