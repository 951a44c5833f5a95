/*
 * Resolves a NuGet project's dependencies by running restore commands that write a JSON lock file
 * next to the project, then deserializing that file. Control passes through up to three attempts.
 * The first is the install command. The second is a NuGet CLI install, made when the first attempt
 * failed or printed nothing and the CLI is present. The third is a fallback command, run with any
 * nuget.config moved aside, when partial results are enabled and the last attempt failed. The
 * partial-results flag, read once from the scan arguments, both triggers that fallback and decides
 * whether a non-zero exit is fatal. Failures become typed exceptions built from the command
 * output, and the lock file is deleted on every exit path.
 */
using System.Text.RegularExpressions;

using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.Parsers;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

using System.IO.Abstractions;

using Exception = System.Exception;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Services;

public sealed class NugetService : INugetService
{
    private readonly INugetCommandExecutor _nugetCommandExecutor;
    private readonly bool _shouldResolvePartialResults;
    private readonly IProxyBuilder _proxyBuilder;
    private readonly IScanArguments _scanArguments;
    private readonly IUserContext _userContext;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly CancellationTokenContext _cancellationToken;
    /// <summary>
    /// Lazily captures the text between 'for source ' and the next '. [' in NU1301 output; group 1
    /// becomes the source named in each access message.
    /// </summary>
    private readonly Regex _privateArtifactoryErrorRegex = new("Unable to load the service index for source (.*?)\\. \\[", RegexOptions.Compiled);

    /// <summary>
    /// Outputs meaning there is nothing to restore; when one is seen after a missing or unusable
    /// lock file, ResolveDependencies returns a model with no lock file instead of throwing.
    /// </summary>
    private const string NoPackagesNugetRestoreOutput = "Nothing to do. This project does not specify any packages for NuGet to restore.";
    private const string NoPackagesRestoreOutput = "Nothing to do. None of the projects specified contain packages to restore.";

    public NugetService(
        INugetCommandExecutor nugetNugetCommandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IUserContextProvider userContextProvider,
        IProxyBuilder proxyBuilder,
        IFileSystem fileSystem,
        IExtendedLogger logger,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _userContext = userContextProvider.GetUserContext();
        _nugetCommandExecutor = nugetNugetCommandExecutor;
        // Cached flag that drives ShouldResolvePartialResults,
        // ErrorCodeAndShouldNotResolvePartialResults and the global.json deletion.
        _shouldResolvePartialResults = _scanArguments.ShouldResolvePartialResults;
        _proxyBuilder = proxyBuilder;
        _fileSystem = fileSystem;
        _logger = logger;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task<ResolveDependenciesModel> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ExecutionEnvironment executionEnvironment,
        string nugetConfigPath = null)
    {
        // This will be the directory in which nuget is executed
        var workingDirectory = _fileSystem.Path.GetDirectoryName(relativeFilePath);
        // Null or empty segments are dropped before combining; e.g. base '/repo' with
        // 'src/App/App.csproj' gives '/repo/src/App', and with 'App.csproj' gives just '/repo'.
        var absoluteWorkingDirectory = _fileSystem.Path.Combine(new[] { baseDirectory, workingDirectory }
            .Where(s => !string.IsNullOrEmpty(s))
            .ToArray());
        
        // Only the file name of a temp path is kept. The lock file is written under that name
        // beside the project, and the same name is passed to every install command, so all
        // attempts target one file.
        var lockFileName = _fileSystem.Path.GetFileName(_userContext.GetTempFilePath());
        var lockFullFilePath = _fileSystem.Path.Combine(new[] { baseDirectory, workingDirectory, lockFileName }
            .Where(s => !string.IsNullOrEmpty(s))
            .ToArray());

        try
        {
            var proxyUrl = _proxyBuilder.GetProxy(_scanArguments.Proxies, false);
            // Maps each configured proxy type to an environment variable name, e.g. Https to
            // 'https_proxy'; every name gets the same single proxy URL.
            var proxyEnvironmentName = GetProxyEnvVarsNames(_scanArguments.Proxies.Keys);

            var envVars = new Dictionary<string, string>();

            // Without a proxy URL, the commands run with an empty variable set.
            if (!string.IsNullOrEmpty(proxyUrl))
                envVars.AddRange(proxyEnvironmentName.ToDictionary(
                    proxyEnvVarName => proxyEnvVarName, 
                    _ => proxyUrl)
                );

            var installCommand = _nugetCommandExecutor.GetInstallCommand(relativeFilePath, lockFileName, nugetConfigPath);
            var commandOutput = await ExecuteResolveCommand(baseDirectory, installCommand, envVars, executionEnvironment);

            // Only the partial-results branch downgrades this status.
            var dependencyResolverStatus = DependencyResolverStatus.Successful;

            if (await ShouldResolveNuget(absoluteWorkingDirectory, commandOutput, executionEnvironment))
            {
                _logger.Info($"Resolving with dotnet didn't succeed, trying through Nuget CLI");
                
                // The CLI attempt passes no config path, unlike the first attempt.
                installCommand = _nugetCommandExecutor.GetNugetInstallCommand(relativeFilePath, lockFileName, null);
                commandOutput = await ExecuteResolveCommand(baseDirectory, installCommand, envVars, executionEnvironment);
            }
            
            // Checks the exit code of whichever attempt ran last.
            if (ShouldResolvePartialResults(commandOutput.ExitCode))
            {
                _logger.Info($"Working with partial results logic: {relativeFilePath}",
                    new { commandOutput.ExitCode, commandOutput.Error, commandOutput.Output });

                dependencyResolverStatus = DependencyResolverStatus.PartialFailure;
                
                // Rebuilt without the config path; RunFallbackCommand also hides the config file
                // itself while the command runs.
                installCommand = _nugetCommandExecutor.GetInstallCommand(relativeFilePath, lockFileName);
                commandOutput = await RunFallbackCommand(baseDirectory, nugetConfigPath, installCommand, executionEnvironment);
            }

            // This block means that we've tried to resolve via all ways, got no file - and there is no packages needed or an error
            var lockFileEmpty = true;
            var lockFileExists = LockFileExists(lockFullFilePath);
            // The short circuit matters: LockFileIsEmpty runs only when the file exists, so
            // lockFileEmpty keeps its true default for a missing file. Traced, a missing file
            // gives 'Failed to create' and an existing empty file gives 'no dependencies'. An
            // existing non-empty file with a non-zero exit and partial results off sets
            // lockFileEmpty to false and also gives 'Failed to create'.
            if (!lockFileExists
                || (lockFileEmpty = LockFileIsEmpty(lockFullFilePath))
                || ErrorCodeAndShouldNotResolvePartialResults(commandOutput.ExitCode))
            {
                // The no-packages texts take precedence over any failure message and return a
                // model without a lock file.
                if (commandOutput.Output.Contains(NoPackagesRestoreOutput)
                    || commandOutput.Output.Contains(NoPackagesNugetRestoreOutput))
                    return new ResolveDependenciesModel(Maybe<ProjectLockFile>.None);

                var message = lockFileExists && lockFileEmpty
                    ? "Unable to resolve, no dependencies provided by nuget"
                    : "Failed to create package lock file";

                throw ParseDotnetRestoreCommandError(commandOutput, installCommand, message);
            }

            // Reads with the scan's combined cancellation token before deserializing.
            var lockFile = JsonConvert.DeserializeObject<ProjectLockFile>(
                await _fileSystem.ReadFileAsync(lockFullFilePath, _logger, _cancellationToken.ScanCombinedCancellationToken));

            return new ResolveDependenciesModel(Maybe<ProjectLockFile>.Set(lockFile), dependencyResolverStatus);
        }
        finally
        {
            // Deletion runs on every exit path, including after a successful read, after the
            // no-packages return and after exceptions.
            _fileSystem.DeleteFile(lockFullFilePath, _logger);
        }
    }

    private async Task<bool> ShouldResolveNuget(
        string workingDirectory,
        CommandResult commandOutput,
        ExecutionEnvironment executionEnvironment)
    {
        // True for a non-zero exit, or for a zero exit that printed nothing on either stream; e.g.
        // exit 0 with empty output still counts as a failed first attempt.
        bool shouldResolve = (commandOutput.ExitCode != 0 || (commandOutput.Error.Length == 0 && commandOutput.Output.Length == 0 && commandOutput.ExitCode == 0));
        if (shouldResolve)
        {
            // The CLI attempt happens only when CheckNugetCliExists also returns true for the
            // project directory; otherwise the first result stands.
            shouldResolve = await _nugetCommandExecutor.CheckNugetCliExists(workingDirectory, executionEnvironment);
        }
        return shouldResolve;
    }

    private Task<CommandResult> ExecuteResolveCommand(
        string workingDirectory,
        string installCommand,
        IDictionary<string, string> environmentVariables,
        ExecutionEnvironment executionEnvironment)
    {
        _logger.Info($"Running command: {installCommand} on working directory {workingDirectory}");
        return _nugetCommandExecutor.InstallCommand(workingDirectory, installCommand, environmentVariables, executionEnvironment);
    }

    /// <summary>
    /// Parses command execution to determine the output of a failed `dotnet restore` command.
    /// It detects when Dotnet tries to restore packages from a private NuGet source but cannot access it due to
    /// missing credentials or missing environment variables when using source-with-credentials feature in 'nuget.config' file.
    /// The detection looks for patterns like the following output of `dotnet restore` command,
    ///     "NU1301 error NU1301: Unable to load the service index for source [your private source 'nuget' url]. [ /path/to/your/solution]"
    ///     "error NU1301: Unable to load the service index for source [your private source 'nuget' url]. [ /path/to/your/solution]"
    /// This catches cases where '&lt;packageSource&gt;', '&lt;packageSourceCredentials&gt;' are defined in 'nuget.config',
    /// but required environment variables are missing (e.g., "Response status code does not indicate success: 401 (Unauthorized)")
    /// </summary>
    /// <param name="processOutput">Execution output</param>
    /// <param name="restoreCommand">restore dotnet command</param>
    /// <param name="message">exception message</param>
    /// <returns>PrivateArtifactoryInaccessibleException when private nuget feed detected or InstallDependenciesFailureException</returns>
    private Exception ParseDotnetRestoreCommandError(
        CommandResult processOutput,
        string restoreCommand,
        string message)
    {
        var matchErrors = _privateArtifactoryErrorRegex.Matches(processOutput.Output);

        // The overrides are exclusive: a silent success takes precedence over the build-tools
        // text, and otherwise the caller's message stands.
        if (string.IsNullOrEmpty(processOutput.Error) &&
            string.IsNullOrEmpty(processOutput.Output) &&
            processOutput.ExitCode == 0)
        {
            message = "Empty packages.lock file";
        }
        else if (processOutput.Output.Contains("tools must be installed to build"))
        {
            message = "External build tools are required to resolve dependencies";
        }

        // With no NU1301-style source match, a generic install failure is returned; any match
        // switches to the private-feed exception.
        if (matchErrors.Count == 0)
        {
            return new InstallDependenciesFailureException(
                message,
                ResolvingModuleType.Nuget,
                restoreCommand,
                processOutput.Error,
                processOutput.Output);
        }
            
        // One line per match; e.g. two failing sources A and B append 'Can't access artifactory:
        // A.' and 'Can't access artifactory: B.' on separate lines after the message.
        var protectedArtifactoryErrors = matchErrors.Select(x => $"Can't access artifactory: {x.Groups[1].Value}.");
            
        return new PrivateArtifactoryInaccessibleException(
            $"{message} {Environment.NewLine} {string.Join(Environment.NewLine, protectedArtifactoryErrors)}",
            ResolvingModuleType.Nuget,
            restoreCommand,
            processOutput.Error,
            processOutput.Output);
    }
    
    /// <summary>
    /// Without a config path, the fallback simply runs. Otherwise the config is renamed to
    /// 'tmpFile' in its own directory while the command runs, and the finally block moves it back
    /// even when the command throws.
    /// </summary>
    private async Task<CommandResult> RunFallbackCommand(
        string workingDirectory,
        string nugetConfigPath,
        string installCommand,
        ExecutionEnvironment executionEnvironment)
    {
        if (string.IsNullOrEmpty(nugetConfigPath))
        {
            return await _nugetCommandExecutor.RunFallbackInstallCommand(workingDirectory, installCommand, executionEnvironment);
        }
        
        // A null directory name falls back to empty, which makes tmpFile a bare relative name.
        var tmpFile = _fileSystem.Path.Combine(_fileSystem.Path.GetDirectoryName(nugetConfigPath) ?? string.Empty, "tmpFile");
        try
        {
            _fileSystem.MoveFile(nugetConfigPath, tmpFile, _logger);
            return await _nugetCommandExecutor.RunFallbackInstallCommand(workingDirectory, installCommand, executionEnvironment);
        }
        finally 
        { 
            _fileSystem.MoveFile(tmpFile, nugetConfigPath, _logger); 
        }
    }

    public async Task<bool> IsUnableToResolveThroughCli(
        string baseDirectory,
        ExecutionEnvironment executionEnvironment)
    {
        // The pattern matches any file name ending in global.json, in all subdirectories.
        var globalJsonFiles = _fileSystem.Directory.EnumerateFiles(baseDirectory, "*global.json", SearchOption.AllDirectories);
        foreach (var globalJsonFile in globalJsonFiles)
        {
            // Files are deleted only when partial results are enabled; otherwise the loop changes
            // nothing.
            if (_shouldResolvePartialResults && _fileSystem.File.Exists(globalJsonFile))
            {
                _fileSystem.DeleteFile(globalJsonFile, _logger);
            }
        }

        // Missing tooling is reported only when both the primary install check and the NuGet CLI
        // check fail; if either one passes, the result is false.
        var isMissingRequiredNugetComponent = !await _nugetCommandExecutor.IsInstalled(executionEnvironment);
        if (isMissingRequiredNugetComponent)
        {
            isMissingRequiredNugetComponent = !await _nugetCommandExecutor.IsNugetInstalled(executionEnvironment);
        }

        return isMissingRequiredNugetComponent;
    }

    private bool LockFileExists(string lockFilePath) => _fileSystem.File.Exists(lockFilePath);
    
    private bool LockFileIsEmpty(string lockFilePath) => _fileSystem.FileSize(lockFilePath) == 0;

    /// <summary>
    /// Together with the next predicate, splits non-zero exits by the flag: when it is on, they
    /// trigger the fallback; when it is off, they fail resolution. A zero exit matches neither.
    /// </summary>
    private bool ErrorCodeAndShouldNotResolvePartialResults(int exitCode) => !_shouldResolvePartialResults && exitCode != 0;

    private bool ShouldResolvePartialResults(int exitCode) => _shouldResolvePartialResults && exitCode != 0;

    public async Task<ResolveAssetsDependenciesModel> ParseProjectAssetsJson(string relativeFilePath, string projectAssetsPath)
    {
        _logger.Debug($"Found project.assets.json file for manifest '{relativeFilePath}', parsing it for dependencies.");
        // A new parser is made per call, bound to the scan's combined cancellation token.
        var projectAssetsParser = new ProjectAssetsParser(_fileSystem, _logger, _cancellationToken.ScanCombinedCancellationToken);
        return await projectAssetsParser.ParseProjectAssets(projectAssetsPath, relativeFilePath);
    }

    public async Task<ResolveDependenciesModel> ParsePackagesLockfile(string relativeFilePath, string lockfilePath)
    {
        _logger.Debug($"Found packages.lock.json file for manifest '{relativeFilePath}', parsing it for dependencies.");
        var packageLockParser = new PackageLockParser(_fileSystem, _logger, _cancellationToken.ScanCombinedCancellationToken);
        return await packageLockParser.ParsePackageLock(lockfilePath);
    }

    public bool TryGetAssetsResolutionModel(
        string directory,
        NugetResolveOptions nugetResolveOptions,
        string relativeFilePath,
        out ResolveAssetsDependenciesModel resolutionModel)
    {
        resolutionModel = null;
        
        // Waits synchronously on the async lookup via Result, as the parse below does, because a
        // method with an out parameter can't be async.
        var projectAssetsFile = _nugetCommandExecutor.GetAssetsPath(
                directory,
                nugetResolveOptions.ExecutionEnvironment,
                relativeFilePath)
            .Result;

        if (!_fileSystem.File.Exists(projectAssetsFile))
        {
            return false;
        }

        var model = ParseProjectAssetsJson(relativeFilePath, projectAssetsFile).Result;
        
        // A parsed model with no assets-file value counts as failure and leaves resolutionModel
        // null.
        if (!model.ProjectAssetsFile.HasValue)
        {
            return false;
        }

        resolutionModel = model;
        return true;
    }

    /// <summary>
    /// Http and Https map to 'http_proxy' and 'https_proxy'; any other type maps to null.
    /// </summary>
    private IEnumerable<string> GetProxyEnvVarsNames(IEnumerable<ProxyType> proxiesTypes)
    {
        return proxiesTypes.Select(proxyType =>
            {
                return proxyType switch
                {
                    ProxyType.Http => "http",
                    ProxyType.Https => "https",
                    _ => string.Empty,
                };
            })
            .Select(type => String.IsNullOrEmpty(type) ? null : type + "_proxy");
    }
}
