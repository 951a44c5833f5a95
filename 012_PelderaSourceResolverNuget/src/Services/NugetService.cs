/*
 * Restores a project's dependencies through external restore commands into a temporary lock file
 * and returns its parsed contents. ResolveDependencies runs the command from GetInstallCommand,
 * retries with the NuGet CLI command when that fails or prints nothing. When partial results are
 * allowed and a config was given, it then runs a fallback with the config file moved aside,
 * marking the result PARTIAL_RESOLUTION. A missing or empty lock file, or a failing exit code,
 * becomes an exception unless the output says there is nothing to restore. The lock file is
 * deleted however the method ends.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Newtonsoft.Json;
using Path = System.IO.Path;

namespace Peldera.SourceResolver.Nuget.Services;

public sealed class NugetService : INugetService
{
    /// <summary>
    /// Restore messages meaning there is nothing to install; when either appears in a failed run,
    /// ResolveDependencies returns None instead of throwing.
    /// </summary>
    private const string NoPackagesNugetRestoreOutput = "Nothing to do. This project does not specify any packages for NuGet to restore.";
    private const string NoPackagesRestoreOutput = "Nothing to do. None of the projects specified contain packages to restore.";
    /// <summary>
    /// Captures the source name from a service index load error; each match becomes one line of the
    /// private-repository exception message.
    /// </summary>
    private const string PrivateArtifactoryErrorRegex = "Unable to load the service index for source (.*?)\\. \\[";
    private readonly INugetCommandExecutor _nugetCommandExecutor;
    private readonly bool _shouldResolvePartialResults;
    private readonly INugetProxyBuilder _proxyBuilder;
    private readonly IScanArguments _scanArguments;
    private readonly IUserContext _userContext;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public NugetService(INugetCommandExecutor nugetNugetCommandExecutor, IScanArgumentsProvider scanArgumentsProvider, IUserContextProvider userContextProvider, INugetProxyBuilder proxyBuilder, IFileSystem fileSystem, IExtendedLogger logger)
    {
        // Scan arguments and user context are read once here, so later changes behind the
        // providers are not seen by this instance.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _userContext = userContextProvider.GetUserContext();
        _nugetCommandExecutor = nugetNugetCommandExecutor;
        _shouldResolvePartialResults = _scanArguments.ShouldResolvePartialResults;
        _proxyBuilder = proxyBuilder;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<Maybe<ProjectLockFile>> ResolveDependencies(string fullFilePath, IScanMetadataCollectionScope scope,string? nugetConfigPath = null)
    {
        scope.AddDiagnosticStringValue("nugetService", nameof(NugetService));
        var nugetServiceScope = scope.StartNewScope(nameof(NugetService));

        try
        {
            var lockFilePath = _userContext.GetTempFilePath();

            try
            {
                var workingDirectory = Path.GetDirectoryName(fullFilePath);
                // The proxy entries are passed as environment variables to the first two runs; the
                // fallback run receives none.
                var environmentVariables = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;
                var installCommand = _nugetCommandExecutor.GetInstallCommand(fullFilePath, lockFilePath, nugetConfigPath);
                var commandOutput = await ExecuteResolveCommand(workingDirectory!, installCommand, environmentVariables!);

                var dependencyResolverStatus = DependencyResolverStatus.SUCCESS;

                // Retry with the NuGet CLI command, without the config path, only if the first run
                // failed or was silent and CheckNugetCliExists reports true.
                if (await ShouldResolveNuget(workingDirectory!, commandOutput))
                {
                    _logger.Info("Resolving with dotnet didn't succeed, trying through Nuget CLI");
                    installCommand = _nugetCommandExecutor.GetNugetInstallCommand(fullFilePath, lockFilePath, null);
                    commandOutput = await ExecuteResolveCommand(workingDirectory!, installCommand, environmentVariables!);
                }

                // Reached only with a config path, partial results enabled and a non-zero exit
                // code from the last run; the partial status is kept even if the fallback also
                // fails.
                if (ShouldResolvePartialResults(nugetConfigPath, commandOutput.ExitCode))
                {
                    _logger.Info("Working with partial results logic: " + fullFilePath, new { ExitCode = commandOutput.ExitCode, Error = commandOutput.Error, Output = commandOutput.Output});
                    dependencyResolverStatus = DependencyResolverStatus.PARTIAL_RESOLUTION;
                    installCommand = _nugetCommandExecutor.GetInstallCommand(fullFilePath, lockFilePath, null);
                    commandOutput = await RunFallbackCommand(workingDirectory!, nugetConfigPath!, installCommand);
                }

                var lockFileExists = LockFileExists(lockFilePath);
                var lockFileIsEmpty = lockFileExists && LockFileIsEmpty(lockFilePath);
                // With partial results enabled a non-zero exit code is tolerated, so only a
                // missing or zero-byte lock file fails; otherwise any non-zero exit also fails.
                // E.g. exit 1 with a non-empty lock file succeeds only in partial mode.
                var hasErrorCode = !lockFileExists || lockFileIsEmpty || ErrorCodeAndShouldNotResolvePartialResults(commandOutput.ExitCode);

                if (hasErrorCode)
                {
                    if (commandOutput.Output.Contains(NoPackagesRestoreOutput) || commandOutput.Output.Contains(NoPackagesNugetRestoreOutput))
                    {
                        return Maybe<ProjectLockFile>.None;
                    }

                    // A zero-byte lock file gets its own message; otherwise
                    // ParseDotnetRestoreCommandError picks one from the output.
                    var message = lockFileIsEmpty ? "Unable to resolve, no dependencies provided by nuget" : null;

                    var installDependenciesFailureException = ParseDotnetRestoreCommandError(nugetServiceScope, commandOutput, installCommand, message);
                    throw installDependenciesFailureException;
                }

                // The lock file is read here, before the finally below deletes it.
                var packages = JsonConvert.DeserializeObject<ProjectLockFile>(await _fileSystem.ReadFileAsync(lockFilePath));
                packages!.DependencyResolverStatus = dependencyResolverStatus;
                
                return Maybe<ProjectLockFile>.Set(packages);
            }
            finally
            {
                // Deleting here also covers the throw and None paths.
                _fileSystem.DeleteFile(lockFilePath);
            }
        }
        finally
        {
            nugetServiceScope?.Dispose();
        }
    }

    private async Task<bool> ShouldResolveNuget(string workingDirectory, CommandResult commandOutput)
    {
        // Exit code zero with empty output and empty error also counts as failure; e.g. exit 0
        // with nothing printed triggers the retry, but exit 0 with any output does not.
        var shouldResolveNuget = commandOutput.ExitCode != 0 || (commandOutput.Error.Length == 0 && commandOutput.Output.Length == 0 && commandOutput.ExitCode == 0);
        if (shouldResolveNuget)
        {
            shouldResolveNuget = await _nugetCommandExecutor.CheckNugetCliExists(workingDirectory);
        }

        return shouldResolveNuget;
    }

    private Task<CommandResult> ExecuteResolveCommand(string workingDirectory, string installCommand, IDictionary<string, string> environmentVariables)
    {
        _logger.Info($"Running command: {installCommand} on working directory {workingDirectory}");
        return _nugetCommandExecutor.InstallCommand(workingDirectory, installCommand, environmentVariables);
    }

    private static Exception ParseDotnetRestoreCommandError(IScanMetadataCollectionScope scope, CommandResult processOutput, string restoreCommand, string? message = null)
    {
        // Output is searched for service index errors first; the message chosen below heads
        // whichever exception is returned.
        var invalidRestoreSources = Regex.Matches(processOutput.Output, PrivateArtifactoryErrorRegex);
        message ??= "Failed to create package lock file";

        // These checks override any message passed in, including the empty lock file message.
        if (string.IsNullOrEmpty(processOutput.Error) && string.IsNullOrEmpty(processOutput.Output) && processOutput.ExitCode == 0)
        {
            message = "Empty packages.lock file";
        }
        else if (processOutput.Output.Contains("tools must be installed to build"))
        {
            message = "External build tools are required to resolve dependencies";
        }

        // Without a service index error the generic install failure is returned; otherwise a
        // private-repository exception lists each inaccessible source.
        if (invalidRestoreSources.Count == 0)
        {
            scope.AddDiagnosticStringValue("processOutput_Failure", "Install failure");
            return new InstallDependenciesFailureException(message, ResolvingModuleType.NUGET_SOURCE_RESOLVER, restoreCommand, processOutput.Error, processOutput.Output);
        }

        var invalidRepositories = invalidRestoreSources.Select(x => $"Can't access artifactory: {x.Groups[1].Value}.");
        scope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");
        return new PrivateArtifactoryInaccessibleException($"{message} {Environment.NewLine} {string.Join(Environment.NewLine, invalidRepositories)}", ResolvingModuleType.NUGET_SOURCE_RESOLVER, restoreCommand, processOutput.Error, processOutput.Output);
    }

    private async Task<CommandResult> RunFallbackCommand(string workingDirectory, string nugetConfigPath, string installCommand) 
    {
        // The config file is moved to tmpFile beside it for the duration of the fallback run and
        // moved back in finally, so the fallback command does not see it.
        var tmpFile = Path.Combine(Path.GetDirectoryName(nugetConfigPath) ?? string.Empty, "tmpFile"); 
        try 
        { 
            _fileSystem.MoveFile(nugetConfigPath, tmpFile); 
            return await _nugetCommandExecutor.RunFallbackInstallCommand(workingDirectory, installCommand); 
        }
        finally 
        { 
            _fileSystem.MoveFile(tmpFile, nugetConfigPath); 
        } 
    }

    public async Task<bool> IsUnableToResolveThroughCli(string baseDirectory)
    {
        var globalJson = Path.Combine(baseDirectory, "global.json");
        // global.json is deleted only in partial-results mode, before probing which tool is
        // installed.
        if (_shouldResolvePartialResults && _fileSystem.FileExists(globalJson)) 
        {
            _fileSystem.DeleteFile(globalJson);
        }
            
        // IsNugetInstalled is checked only when IsInstalled reports false; the result is true only
        // when both report false.
        var isUnableToResolve = !await _nugetCommandExecutor.IsInstalled();

        if (isUnableToResolve)
        {
            isUnableToResolve = !await _nugetCommandExecutor.IsNugetInstalled();
        }

        return isUnableToResolve;
    }

    private bool LockFileExists(string lockFilePath) => _fileSystem.FileExists(lockFilePath);

    private bool LockFileIsEmpty(string lockFilePath) => _fileSystem.FileSize(lockFilePath) == 0;

    private bool ErrorCodeAndShouldNotResolvePartialResults(int exitCode) => !_shouldResolvePartialResults && exitCode != 0;

    /// <summary>
    /// The fallback needs a config file to move aside, so a null path disables it regardless of the
    /// setting.
    /// </summary>
    private bool ShouldResolvePartialResults(string? nugetConfigPath, int exitCode) 
        => nugetConfigPath != null && _shouldResolvePartialResults && exitCode != 0;
}
