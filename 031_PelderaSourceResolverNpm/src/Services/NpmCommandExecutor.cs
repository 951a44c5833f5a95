/*
 * Runs npm through ICommandExecutor and turns exit codes and output into results or typed
 * exceptions. The first successful IsNpmInstalled picks a version-specific INpmCommandProvider.
 * Every lock-file, install, dependency-tree and signature method then builds its command text with
 * it, so that call must come first; GetPackageLockConfigValue and IsRegistryUnreachable build
 * their own commands. Lock-file and install commands get an optional `--userconfig` flag and any
 * extra npm scan arguments before they run in the target directory. Dependency trees come from two
 * `ls` runs, dev and production, merged into one result.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Autofac.Features.Indexed;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Npm.Services;

public class NpmCommandExecutor : INpmCommandExecutor
{
    private const string FlagGetVersion = "--version";

    private const string CommandGetPackageLockConfigValue = "config get package-lock";
    private const string CommandGetRegistryConfigValue = "config get registry";

    /// <summary>
    /// Matches a failed host lookup in git's error text; the lazy group captures what lies between
    /// `look up ` and ` (port`.
    /// </summary>
    private const string PrivateArtifactoryGitNotFoundErrorRegex =
        "fatal: unable to look up (.*?) \\(port";

    /// <summary>
    /// Matches a failed npm request; the lazy group captures what lies between `request to ` and `
    /// failed, reason:`.
    /// </summary>
    private const string PrivateArtifactoryNotFoundErrorRegex =
        "request to (.*?) failed, reason:";

    /// <summary>
    /// Null until the first successful IsNpmInstalled, and never replaced after that, even if
    /// another npm version is queried.
    /// </summary>
    private INpmCommandProvider _npmCommandProvider;

    /// <summary>
    /// Providers keyed by class name; SetNpmCommandProvider looks them up with nameof.
    /// </summary>
    private readonly IIndex<string, INpmCommandProvider> _npmCommandProviders;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IJsonFileParser _jsonParser;
    private readonly IRestClient _restClient;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    public NpmCommandExecutor(
        IIndex<string, INpmCommandProvider> npmCommandProviders,
        ICommandExecutor commandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IJsonFileParser jsonParser,
        IRestClient restClient,
        IExtendedLogger logger)
    {
        _npmCommandProvider = null;
        _npmCommandProviders = npmCommandProviders;
        _commandExecutor = commandExecutor;
        _jsonParser = jsonParser;
        _restClient = restClient;
        _logger = logger;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public async Task<bool> IsNodeInstalled()
    {
        _logger.Info($"Executing `node {FlagGetVersion}`");
        return await _commandExecutor.IsCommandSuccessfullyExecuted(
            new CommandRequest($"node {FlagGetVersion}"));
    }

    public async Task<bool> IsNpmInstalled(string npmPath)
    {
        // A failed version command gives null and leaves the provider unset.
        var packageVersion = await NpmVersion(npmPath);

        if (packageVersion == null)
            return false;

        SetNpmCommandProvider(packageVersion.Major);

        return true;
    }

    public async Task<PackageVersion> NpmVersion(string npmPath)
    {
        var command = $"{npmPath} {FlagGetVersion}";

        _logger.Info($"Executing `{command}`");
        var output = await _commandExecutor.ExecuteCommand(
            new CommandRequest(command));

        // Example: output `8.19.2` splits into `8`, `19` and `2` and gives major 8 and minor 19;
        // the patch part is dropped.
        var versions = output.Output.Split('.');

        return output.Success
            ? new PackageVersion(int.Parse(versions[0]), int.Parse(versions[1]))
            : null;
    }

    private void SetNpmCommandProvider(int version)
    {
        if (_npmCommandProvider != null)
            return;

        // Example: npm 6.14.4 selects the Npm6 provider, while major 7 or any later major such as
        // 8 or 10 selects the Npm7 provider.
        _npmCommandProvider = version <= 6
            ? _npmCommandProviders[nameof(Npm6CommandProvider)]
            : _npmCommandProviders[nameof(Npm7CommandProvider)];
    }

    public async Task<bool> GetPackageLockConfigValue(string npmPath, string dirPath)
    {
        var command = $"{npmPath} {CommandGetPackageLockConfigValue}";
        var output = await ExecuteNpmCommand(dirPath, command);

        // A nonzero exit is treated as a missing prerequisite, so resolving stops here instead of
        // guessing the setting.
        if (output.ExitCode != 0)
            throw new PrerequisiteException(
                "Could not get package-lock config value", ResolvingModuleType.Npm,
                command, output.Error, output.Output);

        // The comparison ignores case, so `TRUE` counts as true; any other text, including
        // `false`, gives false.
        return output.Output.ToLower() == "true";
    }

    /// <summary>
    /// The two lock-file variants differ only in the useDefaultRegistry flag passed to the
    /// provider; the shared private overload then formats, extends and runs the command.
    /// </summary>
    public async Task GeneratePackageLockFile(string npmPath, string dirPath, bool workspaces, string configFilePath = null) =>
        await GeneratePackageLockFile(dirPath,_npmCommandProvider.BuildPackageLockFileFormatCommand(npmPath, workspaces), configFilePath);

    public async Task GeneratePackageLockFileDefaultRegistry(string npmPath, string dirPath, bool workspaces, string configFilePath = null) =>
        await GeneratePackageLockFile(dirPath,_npmCommandProvider.BuildPackageLockFileFormatCommand(npmPath, workspaces, useDefaultRegistry: true), configFilePath);

    /// <summary>
    /// As with the lock file, the two install variants differ only in useDefaultRegistry and share
    /// the private overload.
    /// </summary>
    public async Task RunInstallCommand(string npmPath, string dirPath, bool workspaces, string configFilePath = null) =>
        await RunInstallCommand(
            dirPath,
            _npmCommandProvider.BuildInstallDependenciesCommandFormatCommand(
                npmPath, workspaces), configFilePath);

    public async Task RunInstallCommandDefaultRegistry(string npmPath, string dirPath, bool workspaces, string configFilePath = null) =>
        await RunInstallCommand(
            dirPath,
            _npmCommandProvider.BuildInstallDependenciesCommandFormatCommand(
                npmPath, workspaces, useDefaultRegistry: true), configFilePath);

    public async Task<NpmListResult> GenerateDependencyTree(string npmPath, string dirPath, bool workspaces)
    {
        Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);

        // The dev tree is fetched first and then the production tree, both in dirPath.
        var devDeps = await GetDependencies(
            dirPath,
            _npmCommandProvider.BuildDependencyTreeJsonCommand(npmPath, workspaces, true));
        var deps = await GetDependencies(
            dirPath,
            _npmCommandProvider.BuildDependencyTreeJsonCommand(npmPath, workspaces, false));

        // Without a dev tree, the production result is returned unchanged.
        if (devDeps?.Dependencies == null)
            return deps;

        // TryAdd keeps the production entry when a name appears in both trees, so a production
        // package stays unmarked. Example: dev {jest, lodash} and production {lodash} give lodash
        // from production with Dev false and jest with Dev true.
        foreach (var (key, dependency) in devDeps.Dependencies)
        {
            dependency.Dev = true;
            deps.Dependencies.TryAdd(key, dependency);
        }

        return deps;
    }

    public async Task<bool> IsRegistryUnreachable(string npmPath, string dirPath)
    {
        var command = $"{npmPath} {CommandGetRegistryConfigValue}";
        var registryUrl = await GetRegistryInUse(npmPath, dirPath, command);
        // An empty registry URL, which is what a failed config command returns, counts as
        // reachable, so callers stay on the normal registry path.
        return !string.IsNullOrEmpty(registryUrl) && _restClient.UrlIsUnreachable(registryUrl);
    }

    public async Task<bool> IsSignaturesVerified(string npmPath, string dirPath)
    {
        string command;
        try
        {
            // A provider without an audit command throws NotSupportedException; that is logged and
            // reported as not verified instead of failing.
            command = _npmCommandProvider.BuildAuditSignaturesCommand(npmPath);
        }
        catch (NotSupportedException)
        {
            _logger.Warning("NPM audit signatures not implemented");
            return false;
        }

        var processOutput = await ExecuteNpmCommand(dirPath, command);

        if (processOutput.Success)
            _logger.Info("NPM audit signatures executed successfully");
        else
            _logger.Warning("NPM audit signatures failed to execute", extraInfo:new
            {
                error = processOutput.Error,
                output = processOutput.Output,
                exitCode = processOutput.ExitCode,
            });
        // A failure is logged with stderr, stdout and exit code but is only returned as false.
        return processOutput.Success;
    }

    private async Task<string> GetRegistryInUse(string npmPath, string dirPath, string command)
    {
        var processOutput = await ExecuteNpmCommand(dirPath, command);
        
        // On exit code 0 the registry URL is returned lower-cased; on any other exit the failure
        // is logged and an empty string is returned instead of throwing.
        if (processOutput.ExitCode == 0)
            return processOutput.Output.ToLower();
        
        _logger.Warning($"Failed to execute NPM command `{npmPath} {command}` in {nameof(dirPath)}={dirPath}");
        return string.Empty;
    }

    private Task<CommandResult> ExecuteNpmCommand(string workingDirectory, string command)
    {
        _logger.Info($"Executing `{command}` in {nameof(workingDirectory)}={workingDirectory}");
        return _commandExecutor.ExecuteCommand(
            new CommandRequest(workingDirectory, command ?? ""));
    }

    /// <summary>
    /// Only a null path leaves out the flag; GenerateNpmInstallCommand also leaves it out for an
    /// empty path.
    /// </summary>
    private static string GenerateConfigurationFileFlag(string configFilePath = null) =>
        configFilePath == null ? "" : $"--userconfig {configFilePath}";

    /// <summary>
    /// Builds, but does not throw, the exception for a failed lock-file command. A git host-lookup
    /// failure is checked first, then a failed npm request, and anything else becomes
    /// InstallDependenciesFailureException.
    /// </summary>
    private static Exception ParseCreatePackageLockFileError(CommandResult processOutput, string command)
    {
        var privateArtifactoryGitNotFoundRegexMatch = Regex.Match(processOutput.Error, PrivateArtifactoryGitNotFoundErrorRegex);
        if(!privateArtifactoryGitNotFoundRegexMatch.Success)
        {
            var privateArtifactoryNotFoundRegexMatch = Regex.Match(processOutput.Error, PrivateArtifactoryNotFoundErrorRegex);
            if(!privateArtifactoryNotFoundRegexMatch.Success)
                return new InstallDependenciesFailureException(
                    "Failed to create package lock file", ResolvingModuleType.Npm,
                    command, processOutput.Error, processOutput.Output);

            // Regex.Match returns only the first match, so a single captured value is listed,
            // prefixed with `Can't access host: ` on its own line after the summary.
            var untrustedHosts = privateArtifactoryNotFoundRegexMatch.Groups[1].Captures.Select(x => "Can't access host: " + x.Value);
            return new PrivateArtifactoryInaccessibleException($"{"Failed to create package lock file"} {Environment.NewLine} {string.Join(Environment.NewLine, untrustedHosts)}", ResolvingModuleType.Npm,
                command, processOutput.Error, processOutput.Output);
        }

        var untrustedGitHosts = privateArtifactoryGitNotFoundRegexMatch.Groups[1].Captures.Select(x => "Can't access host: " + x.Value);
        return new PrivateArtifactoryInaccessibleException($"{"Failed to create package lock file"} {Environment.NewLine} {string.Join(Environment.NewLine, untrustedGitHosts)}", ResolvingModuleType.Npm,
            command, processOutput.Error, processOutput.Output);
    }

    private async Task<NpmListResult> GetDependencies(string dirPath, string command)
    {
        var output = await ExecuteNpmCommand(dirPath, command);

        // Exit code 1 is accepted along with 0 and its output is still parsed; any other exit code
        // throws.
        const int npmLsMissingDependencyExitCode = 1;

        if (output.ExitCode != 0 && output.ExitCode != npmLsMissingDependencyExitCode)
            throw new BuildDependenciesHierarchyException(
                "Failed to generate npm dependency tree", ResolvingModuleType.Npm,
                command, output.Error, output.Output);

        var npmList = _jsonParser.ParseString<NpmListResult>(output.Output);

        // When the output has a single top-level entry named after the directory's last segment,
        // that project node is replaced by its children and any child with the same name is
        // removed. Example: dirPath `/src/app` with {app: {a, b}} becomes {a, b}.
        var parent = Path.GetFileName(dirPath)?? string.Empty;
        if (npmList.Dependencies.Count == 1 &&
            npmList.Dependencies.TryGetValue(parent, out var dependency))
        {
            npmList.Dependencies = dependency.Dependencies;
            npmList.Dependencies.Remove(parent);
        }

        return npmList;
    }

    private async Task GeneratePackageLockFile(string dirPath, string command, string configFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);

        // The provider's command is a format string, and its placeholder takes either the
        // userconfig flag or an empty string.
        command = string.Format(command, GenerateConfigurationFileFlag(configFilePath));
        // Extra npm arguments from the scan are appended after a space; when none are set the
        // lookup gives null, which adds nothing, so only a trailing space is left.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out var additionalScanArguments);
        command = command + " " + additionalScanArguments;

        var output = await ExecuteNpmCommand(dirPath, command);

        if (output.ExitCode != 0)
        {
            // The error text is checked to tell hosts that cannot be reached apart from other
            // failures.
            throw ParseCreatePackageLockFileError(output, command);
        }
    }

    private async Task RunInstallCommand(string dirPath, string command, string configFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
        // The userconfig flag is formatted in first, and the extra scan arguments are appended
        // afterwards.
        command = GenerateNpmInstallCommand(command, configFilePath);
        
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out var additionalScanArguments);
        command = command + " " + additionalScanArguments;

        var output = await ExecuteNpmCommand(dirPath, command);

        // https://github.com/npm/npm/issues/14634
        const int npmCiMissingDependencyExitCode = 1;

        // Exit code 1 is tolerated here, as with `npm ls`; only other nonzero codes raise
        // InstallDependenciesFailureException.
        if (output.ExitCode != 0 && output.ExitCode != npmCiMissingDependencyExitCode)
            throw new InstallDependenciesFailureException(
                "Could not install dependencies in NpmService", ResolvingModuleType.Npm,
                command, output.Error, output.Output);
    }

    private static string GenerateNpmInstallCommand(string installDependenciesCommandFormat, string configFilePath = null)
    {
        var npmInstallCommand = "";
        // A null or empty path adds no flag; otherwise the flag ends with a space so that it stays
        // separate from the text after the placeholder.
        if (!configFilePath.IsNullOrEmpty())
        {
            npmInstallCommand += $"--userconfig {configFilePath} ";
        }
        return string.Format(installDependenciesCommandFormat, npmInstallCommand);
    }
}
