/*
 * Runs `swift package show-dependencies --format json` in the directory of a given manifest and
 * returns the command result. It first checks that SwiftPM answers a version command and that the
 * manifest exists. It then creates any missing Sources or Tests folder for the targets named in
 * the manifest. Proxy settings from the scan arguments are passed to the command as environment
 * variables. A run that fails with an HTTP 500 message is retried. Any other failure, or the last
 * failed retry, raises InstallDependenciesFailureException after recording a diagnostic on the
 * scope.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.SwiftPm.Proxy;
using MoreLinq;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution;

public sealed class SwiftPmCommandExecutor: ISwiftPmCommandExecutor
{
    private readonly IProjectContext _projectContext;
    private readonly ICommandExecutor _commandExecutor;
    private readonly ISwiftPmProxyBuilder _proxyBuilder;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _file;
    private const string SwiftPmVersionCommand = "swift package --version";
    private const string SwiftPmDependencyTreeCommandFormat = "swift package show-dependencies --format json";
    /// <summary>
    /// The lookbehind requires `.target(` followed by `name:` with any whitespace, so a match
    /// starts at the opening quote of the target name. It then runs over non-quote or escaped
    /// characters, which means the leading quote stays in the value and is trimmed later.
    /// </summary>
    private const string TargetPattern = "(?<=.target\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+";
    /// <summary>
    /// Same shape as TargetPattern but for `.testTarget(` declarations, whose folders go under
    /// Tests instead of Sources.
    /// </summary>
    private const string TargetTestPattern = "(?<=.testTarget\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+";
    /// <summary>
    /// Applied as a regex to the command's error text; only failures containing this message lead
    /// to another attempt.
    /// </summary>
    private const string RequestedUrlError500Pattern = "The requested URL returned error: 500";
    /// <summary>
    /// Number of extra attempts after the first run; the default of 3 allows up to four runs of the
    /// command.
    /// </summary>
    private readonly int _maxRetries;

    /// <summary>
    /// Built once per instance; Multiline lets the patterns scan the whole manifest text.
    /// </summary>
    private readonly Regex _regexTarget = new(TargetPattern, RegexOptions.Multiline | RegexOptions.Compiled);
    private readonly Regex _regexTargetTest = new(TargetTestPattern, RegexOptions.Multiline | RegexOptions.Compiled);

    public SwiftPmCommandExecutor(IProjectContextProvider projectContextProvider, ICommandExecutor commandExecutor,
        ISwiftPmProxyBuilder proxyBuilder, IExtendedLogger logger, IFileSystem file, int maxRetries = 3)
    {
        // The project context is fetched once here; its ProjectPath and ScanArguments are used on
        // every call.
        _projectContext = projectContextProvider.GetProjectContext();
        _commandExecutor = commandExecutor;
        _proxyBuilder = proxyBuilder;
        _logger = logger;
        _file = file;
        _maxRetries = maxRetries;
    }

    /// <summary>
    /// The span covers the whole run, including the prerequisite checks and every retry.
    /// </summary>
    public Task<CommandResult> ExecuteDependencyResolutionCommand(IScanMetadataCollectionScope swiftScope,
        string manifestFileRelativePath)
        => _logger.CaptureSpanAsync(nameof(SwiftPmCommandExecutor),
            () => DependencyResolution(swiftScope, manifestFileRelativePath));

    /// <summary>
    /// Returns true only when the version command succeeds; it serves as the availability check for
    /// SwiftPM.
    /// </summary>
    private Task<bool> SwiftIsInstalled()
    {
        return _commandExecutor.IsCommandSuccessfullyExecuted(
            new CommandRequest(SwiftPmVersionCommand));
    }

    private async Task<CommandResult> DependencyResolution(IScanMetadataCollectionScope swiftScope,
        string manifestFileRelativePath)
    {
        // Throws rather than returning a result, so the caller can map the SwiftPmNotAvailable
        // status carried by the exception.
        if (!await SwiftIsInstalled())
        {
            throw new PrerequisiteException("Swift Package Manager is not available",
                PackageManagersDomain.ResolvingModuleType.SwiftPm,
                PackageManagersDomain.DependencyResolverStatus.SwiftPmNotAvailable);
        }

        // For example, "ios/App/Package.swift" gives ProjectPath/ios/App. A bare file name gives
        // an empty directory, and the `?? ""` covers a null directory, so both resolve to
        // ProjectPath itself.
        var workingDirectory = Path.Combine(
            _projectContext.ProjectPath,
            Path.GetDirectoryName(manifestFileRelativePath) ?? "");

        // Stays null when no proxies are configured, so the command then runs without extra
        // environment variables.
        IDictionary<string, string>? environmentVariables = null;
        if (!_projectContext.ScanArguments.Proxies.IsNullOrEmpty())
        {
            environmentVariables = _proxyBuilder.GetProxy(_projectContext.ScanArguments.Proxies);
        }

        // Must run before the command: it throws if the manifest is missing and prepares target
        // folders.
        CheckFolders(workingDirectory, Path.GetFileName(manifestFileRelativePath));
        var result = new CommandResult();
        // With _maxRetries = 3, retries takes the values 0 to 3, which allows four attempts. Each
        // attempt replaces result, so a final throw reports the last attempt.
        for (int retries = 0; retries <= _maxRetries; retries++)
        {
            if (retries > 0)
            {
                _logger.Info($"Retry execute command: {SwiftPmDependencyTreeCommandFormat}");
            }

            result = await _commandExecutor.ExecuteCommand(
                new CommandRequest(
                    workingDirectory,
                    SwiftPmDependencyTreeCommandFormat,
                    environmentVariables));

            // A zero exit code returns at once, so later attempts are skipped.
            if (result.ExitCode == 0)
            {
                return result;
            }
            
            // A failure whose error text lacks the HTTP 500 message is thrown immediately, without
            // a retry.
            if (!Regex.Match(result.Error, RequestedUrlError500Pattern).Success)
            {
                throw ParseBuildCommandError(result.Output, result.Error, swiftScope);
            }
        }
        
        // Reached only when every attempt failed with the HTTP 500 message.
        throw ParseBuildCommandError(result.Output, result.Error, swiftScope);
    }
    
    /// <summary>
    /// tempDir is the working directory computed by the caller; the manifest and the Sources and
    /// Tests folders are resolved against it.
    /// </summary>
    private void CheckFolders(string tempDir, string manifestFile)
    {
        var manifestPath = Path.Combine(tempDir, manifestFile);
        if (!_file.FileExists(manifestPath))
        {
            throw new PrerequisiteException("The necessary manifest file does not exist: " + manifestPath,
                PackageManagersDomain.ResolvingModuleType.SwiftPm,
                PackageManagersDomain.DependencyResolverStatus.ManifestIsNotExisting);
        }

        var fileContent = _file.ReadFile(manifestPath);
        var targetMatches = _regexTarget.Matches(fileContent);
        var targetTestMatches = _regexTargetTest.Matches(fileContent);
        
        targetMatches.ForEach(x =>
        {
            // For example, `.target(name: "Core"` matches `"Core`; trimming leaves Core, so the
            // folder is tempDir/Sources/Core.
            CheckFolderPremisses(Path.Combine(tempDir, "Sources", x.Value.TrimStart('\n', '\r', '"')));
        });
        
        targetTestMatches.ForEach(x =>
        {
            CheckFolderPremisses(Path.Combine(tempDir, "Tests", x.Value.TrimStart('\n', '\r', '"')));
        });
    }

    /// <summary>
    /// Creates the folder only when it is absent and leaves existing folders untouched.
    /// </summary>
    private void CheckFolderPremisses(string pathFolder)
    {
        if (!_file.DirectoryExists(pathFolder))
        {
            _file.CreateDirectory(pathFolder);
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so each call site throws it itself. Each call
    /// also adds the same failure diagnostic to the scope.
    /// </summary>
    private static Exception ParseBuildCommandError(string processOutput, string processError, IScanMetadataCollectionScope swiftScope)
    {
        swiftScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
        return new InstallDependenciesFailureException("Failed to run swift package show-dependencies --format json command",
            PackageManagersDomain.ResolvingModuleType.SwiftPm, SwiftPmDependencyTreeCommandFormat, processError,
            processOutput);
    }
}
