/*
 * Runs Gradle commands for dependency resolution and reports the installed Gradle and Java
 * versions. IsGradleInstalled resets the shared environment variables and execution environment.
 * RunGradleDependenciesCommand and ExecuteCommand then reuse that state, so IsGradleInstalled is
 * expected to run first. When the wrapper is used, it is made executable, its line endings may be
 * normalized, and a chain of prerequisite checks confirms it with "--version". Command failures
 * become PackageManagerException subtypes that carry the command, its output and its error text.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.PreRequisiteChecker;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using System.Text.RegularExpressions;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Gradle.Services;

public sealed class GradleCommandExecutor : IGradleCommandExecutor, IExecutionEnvironmentInfoCommandExecutor
{
    /// <summary>
    /// The output of this one command feeds both the Gradle version regex and the Java version
    /// regex.
    /// </summary>
    private const string GradleVersionCommand = "gradle --version";
    private readonly IFileSystem _fileSystem;
    private readonly IGradlePreRequisiteCheckerFactory _preRequisitesFactory;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IEnvironmentVariableProvider _environmentVariableProvider;
    private readonly IGradleTextTreeRow _gradleTextTreeRow;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IScanArguments _scanArguments;
    private readonly IUserContext _userContext;
    private readonly IExtendedLogger _logger;
    private readonly CancellationTokenContext _cancellationToken;
    private readonly GradleWrapperUtil _util;
    private readonly IFeatureFlags _featureFlags;
    /// <summary>
    /// The greedy capture takes everything after "Launcher JVM:" up to the last whitespace that is
    /// followed by "(".
    /// </summary>
    private static readonly Regex ParseJavaVersionRegex = new("Launcher\\sJVM\\:\\s+(?<version>.*)\\s\\(", RegexOptions.Compiled);
    /// <summary>
    /// Captures the text after "Gradle" on the line framed by dashed separator lines.
    /// </summary>
    private static readonly Regex ParsePackageManagerVersionRegex = new("\\-+\\nGradle\\s+(?<version>.*)\\n\\-+", RegexOptions.Compiled);
    /// <summary>
    /// Set by IsGradleInstalled and used by every later command that does not take its environment
    /// from a parameter.
    /// </summary>
    private ExecutionEnvironment _executionEnvironment;
    private IDictionary<string, string> _envVars;

    public GradleCommandExecutor(
        ICommandExecutor commandExecutor,
        IUserContextProvider userContextProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IGradleTextTreeRow gradleTextTreeRow,
        IExtendedLogger logger,
        IFileSystem fileSystem,
        IOperatingSystemProvider operatingSystemProvider,
        ICancellationTokenProvider cancellationTokenProvider,
        IEnvironmentVariableProvider environmentVariableProvider,
        IFeatureFlagsProvider featureFlagsProvider,
        IGradlePreRequisiteCheckerFactory? preRequisitesFactory = null)
    {
        _fileSystem = fileSystem;
        _operatingSystemProvider = operatingSystemProvider;
        _environmentVariableProvider = environmentVariableProvider;
        _commandExecutor = commandExecutor;
        _gradleTextTreeRow = gradleTextTreeRow;
        _logger = logger;

        // User context, scan arguments, cancellation tokens and feature flags are resolved once
        // here, not on each call.
        _userContext = userContextProvider.GetUserContext();
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _preRequisitesFactory = preRequisitesFactory ?? new GradlePreRequisiteCheckerFactory();
        // Until IsGradleInstalled runs, commands use no extra variables and the GradleJdk11
        // environment.
        _envVars = new Dictionary<string, string>();
        _executionEnvironment = ExecutionEnvironment.GradleJdk11;
        _util = new GradleWrapperUtil(_fileSystem);
        _featureFlags = featureFlagsProvider.GetFeatureFlags();
    }

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        // If the version command fails, the output is null and both versions below become empty
        // strings.
        var gradleToolVersionCommandOutput = await GetToolVersionOutput(executionEnvironment, "Gradle", GradleVersionCommand);
        var gradleVersion = gradleToolVersionCommandOutput is not null ? ToolVersionParser.ParseToolVersion(_logger, "Gradle", gradleToolVersionCommandOutput, ParsePackageManagerVersionRegex) : string.Empty;
        var javaVersion = gradleToolVersionCommandOutput is not null ? ToolVersionParser.ParseToolVersion(_logger, "Java", gradleToolVersionCommandOutput, ParseJavaVersionRegex) : string.Empty;

        // The default Java version depends on the language-versions feature flag.
        var defaultJavaLanguageVersion = _featureFlags.LanguageVersionsEnable ? Constants.DefaultLanguageVersionFeatureFlagOn : Constants.DefaultLanguageVersionFeatureFlagOff;
        var requestedJavaVersion = _scanArguments.ProjectSettings.LanguageVersions.JavaLanguageVersion;
        // A requested Java version is used only when the flag is on and the request is non-empty;
        // otherwise the default applies.
        var effectiveJavaVersion = _featureFlags.LanguageVersionsEnable && !string.IsNullOrEmpty(requestedJavaVersion)
            ? requestedJavaVersion
            : defaultJavaLanguageVersion;

        return ExecutionEnvironmentInfo.Empty
            .WithPackageManagerInfo("Gradle", gradleVersion)
            .WithLanguageInfo("Java", javaVersion, defaultJavaLanguageVersion, requestedJavaVersion, effectiveJavaVersion);
    }

    public async Task<GradleInstallationStatus> IsGradleInstalled(string workingDirectory, bool useWrapper, ExecutionEnvironment executionEnvironment)
    {
        // Resets the shared state so that values from an earlier call do not carry into this
        // check.
        _envVars = new Dictionary<string, string>();
        _executionEnvironment = executionEnvironment;

        var javaVersion = GetVersionNumberFromEnvironment(executionEnvironment);
        _logger.Info($"Using Java {javaVersion} for dependency resolution.");

        var gradleToolVersionCommandOutput = await GetToolVersionOutput(_executionEnvironment, "Gradle", GradleVersionCommand);
        // Gradle counts as installed when "gradle --version" succeeds in the chosen environment.
        var isGradleInstalled = gradleToolVersionCommandOutput != null;
        // Without the wrapper, the wrapper status is reported as false and the wrapper is not
        // checked.
        if (!useWrapper)
        {
            return new GradleInstallationStatus(isGradleInstalled, false);
        }

        _logger.Debug("Checking if gradlew is available");
        // Preparing the module chmods the wrapper and may normalize its line endings, so it runs
        // before the version check.
        var executionModule = await GetExecutionModule(workingDirectory, useWrapper: true);
        var isGradleWrapperInstalled = await EnsureGradleWrapperIsInstalled(workingDirectory, executionModule, _envVars);
        return new GradleInstallationStatus(isGradleInstalled, isGradleWrapperInstalled);
    }

    private static int GetVersionNumberFromEnvironment(ExecutionEnvironment executionEnvironment)
    {
        // Maps the environment to a major Java version, so GradleJdk17 gives 17 and any
        // environment not listed gives 21.
        return executionEnvironment == ExecutionEnvironment.GradleJdk8 ? 8 : executionEnvironment == ExecutionEnvironment.GradleJdk11 ? 11 : executionEnvironment == ExecutionEnvironment.GradleJdk17 ? 17 : 21;
    }

    public async Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> RunGradleDependenciesCommand(string workingDirectory, string command, ExecutionEnvironment executionEnvironment)
    {
        // Uses the shared environment variables but the environment passed in, with no short
        // timeout given.
        command = command.Trim();
        _logger.Debug("Running command: " + command);
        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, _envVars, executionEnvironment));

        // A non-zero exit is turned into a typed exception before any output is parsed.
        if (result.ExitCode !=  0)
        {
            throw ParseErrorResponse(result, workingDirectory, command);
        }
        try
        {
            return _gradleTextTreeRow.Parse(result.Output, 
                _scanArguments.GradleExcludedScopes,
                _scanArguments.GradleIncludedScopes,
                _scanArguments.GradleDevDependenciesScopes,
                _scanArguments.GradlePluginDependenciesScopes);
        }
        catch (PrivateArtifactoryInaccessibleException e)
        {
            e.Error = result.Error;
            e.Command = command;
            e.Output = result.Output;
            e.ResolvingModuleType = ResolvingModuleType.Dependencies;
            throw;
        }
    }

    public Task<CommandResult> ExecuteCommand(string workingDirectory, string command, ExecutionEnvironment executionEnvironment)
    {
        // Ignores the executionEnvironment argument and runs with the environment last stored by
        // IsGradleInstalled, under the short timeout.
        return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, _envVars, _executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Short));
    }

    private static PackageManagerException ParseErrorResponse(CommandResult result, string workingDirectory, string command)
    {
        // Either AndroidX marker in the error text maps to a prerequisite failure with its own
        // status; any other error becomes a generic install failure.
        if (result.Error.Contains("'android.useAndroidX' property is not enabled") ||
            result.Error.Contains("androidx.annotation"))
        {
            return new PrerequisiteException("Missing android properties in file gradle.properties", ResolvingModuleType.Dependencies, DependencyResolverStatus.GradleMissingAndroidxPropertyEnabled);
        }

        return new InstallDependenciesFailureException(
        $"Failed to resolve gradle dependencies", ResolvingModuleType.Dependencies,
        command + " at " + workingDirectory,
        result.Error, result.Output
    );
    }

    /// <summary>
    /// Returns a closure so that each prerequisite checker can run the version command on demand
    /// with the same directory and variables.
    /// </summary>
    private Func<string, Task<CommandResult>> CheckWrapperVersion(string workingDirectory, IDictionary<string, string> envVars)
    {
        return cmd => _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, cmd, envVars, _executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Short));
    }

    private async Task<string> GetExecutionModule(string workingDirectory, bool useWrapper)
    {
        var executionModule = GradleUtils.GetGradleExecutionModule(useWrapper);
        // GetFileName strips the path, so "./gradlew" becomes "gradlew" for chmod in the working
        // directory.
        await MakeFileExecutable(workingDirectory, _fileSystem.Path.GetFileName(executionModule ?? string.Empty));
        await FixSource(workingDirectory, executionModule);
        return executionModule;
    }

    private async Task MakeFileExecutable(string path, string file)
    {
        // Windows has no executable bit, so no chmod is run there.
        if (_operatingSystemProvider.IsWindows())
            return;

        var chmod = await _commandExecutor.ExecuteCommand(new CommandRequest(path, $"chmod u+x {file}", _executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Short));

        // A failed chmod is only logged, and the wrapper check still goes ahead.
        if (chmod.ExitCode != 0)
        {
            _logger.Warning($"Failed to make the file at '{path}' executable for user '{_userContext.Username}': {chmod.Error}");
        }
        else
        {
            _logger.Debug($"Made the file {path} executable:" + chmod.Output);
        }
    }

    private async Task FixSource(string workDir, string executionModule)
    {
        var filePath = _fileSystem.Path.Combine(workDir, executionModule);
        // The file is rewritten only when it exists and partial results are allowed.
        if (!_fileSystem.File.Exists(filePath) ||
             !_scanArguments.ShouldResolvePartialResults)
            return;

        var contents = await _fileSystem.ReadFileAsync(filePath, _logger, _cancellationToken.ScanCombinedCancellationToken);
        // Replaces CRLF with LF so that the wrapper script can run under a Unix shell; the file is
        // written only when this changes its contents.
        var contentsWithLf = contents.Replace("\r\n", "\n");
        if (contents != contentsWithLf)
        {
            await _fileSystem.WriteFileAsync(filePath, contentsWithLf, _cancellationToken.ScanCombinedCancellationToken);
        }
    }

    private async Task<bool> EnsureGradleWrapperIsInstalled(string workingDirectory, string executionModule, IDictionary<string, string> envVars)
    {
       try
       {
           var wrapperVersionCommand = executionModule + " --version";
           // Three checks are passed in this order: a download-URL switch with no Gradle version,
           // one using the GRADLE_VERSION variable, and one that only treats a non-zero exit as
           // failure.
           var preRequisiteChecker = new GradlePreRequisiteChecker(_logger,
               _preRequisitesFactory.Create(wrapperVersionCommand, CheckWrapperVersion(workingDirectory, envVars), WrapperDownloadFail, 
                   new SwitchGradleDownloadUrl(_util, workingDirectory, gradleVersion: null)),
               _preRequisitesFactory.Create(wrapperVersionCommand, CheckWrapperVersion(workingDirectory, envVars), WrapperDownloadFail, 
                   new SwitchGradleDownloadUrl(_util, workingDirectory, _environmentVariableProvider.GetEnvironmentVariable("GRADLE_VERSION"))), 
               _preRequisitesFactory.Create(wrapperVersionCommand, CheckWrapperVersion(workingDirectory, envVars), output => output.ExitCode != 0));
           var version = await preRequisiteChecker.Check();
           // A null version means no check yielded a version, so the wrapper is reported as not
           // installed.
           if (version == null)
           {
               _logger.Warning("Could not check version from Gradle wrapper");
               return false;
           }
           LogWrapperVersion(version);
       }
       catch (OperationCanceledException) when (_cancellationToken.ScanCombinedCancellationToken.IsCancellationRequested)
       {
           _logger.Debug("Gradle Wrapper version check has exceeded the scan timeout");
           throw;
       }
       catch (OperationCanceledException) when (!_cancellationToken.TimeoutCancellationToken.IsCancellationRequested || !_cancellationToken.ExternalCancellationToken.IsCancellationRequested)
       {
           _logger.Debug("Gradle Wrapper version check has exceeded the command execution timeout");
           return false;
       }
       catch (PrerequisiteException ex)
       {
           _logger.Debug("Gradle Wrapper version check failed due to prerequisites error: " + ex.Message);
           return false;
       }
       catch (Exception ex)
       {
           _logger.Debug("Gradle Wrapper version check failed due to unexpected error: " + ex.Message);
           return false;
       }
       // True is reached only after a version was obtained and recorded as a metric.
       return true;
    }

    private void LogWrapperVersion(string version)
    {
        // Records a gauge of 1 tagged with the project, scan, tenant and wrapper version.
        _logger.WriteMetric(new ExtendedMetric("GradleWrapperVersion")
        {
            Dimensions = new Dictionary<string, string>
            {
                { "ProjectId", _scanArguments.ProjectId.ToString() },
                { "ScanId", _scanArguments.ScanId.ToString() },
                { "TenantId", _scanArguments.TenantId },
                { "Version", version }
            },
            Measurements = new Dictionary<string, double>(),
            Type = MetricType.Gauge,
            Value = 1,
        });
    }
    
    private bool WrapperDownloadFail(CommandResult output)
    {
        // Counts as a download failure only on a non-zero exit, when partial results are allowed,
        // and when the error text contains one of four markers.
        return output.ExitCode != 0
               && _scanArguments.ShouldResolvePartialResults
               && (output.Error.Contains("ZipException: zip file is empty")
                   || output.Error.Contains("UnknownHostException")
                   || output.Error.Contains("FileNotFoundException")
                   || output.Error.Contains("Server returned HTTP response code: 401 for URL"));
    }
    
    private async Task<string?> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string? tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);
        // Runs with an empty working directory, so the version reflects the environment rather
        // than the project.
        var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, command, executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Short));
        // On success the standard output is returned; otherwise the failure is logged and null is
        // returned.
        if (commandResult.Success)
        {
            return commandResult.Output;
        }
        _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
        return null;
    }
}
