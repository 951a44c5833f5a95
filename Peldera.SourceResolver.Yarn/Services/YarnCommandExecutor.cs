/*
 * Runs Yarn and npm command lines through the shared command executor to install dependencies,
 * clean the Yarn cache, read the configured registries and report the Yarn version. The fallback
 * install path parses each package.json text and sends one `yarn add` per dependency, at the root
 * with `-W` or per workspace with `yarn workspace`. It returns every package that was skipped or
 * whose command exited non-zero. Dependency names, versions and workspace names are checked
 * against a character allow-list or deny-list before they are placed in a command string. Any
 * extra Yarn arguments from the scan arguments are appended to each install command.
 */
using System.Text.RegularExpressions;

using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Yarn.Services;

public sealed class YarnCommandExecutor : IYarnCommandExecutor, IExecutionEnvironmentInfoCommandExecutor
{
    private const string VersionCommand = "yarn --version";
    private const string InstallCommandNoDevDependenciesParameter =
        $"install --production --non-interactive --ignore-scripts";

    private const string InstallCommandParameter = $"install --non-interactive --ignore-scripts";
    private const string AddCommandParameter = $"add --non-interactive --parallel --network-timeout 2500 --network-concurrency 10 --ignore-scripts";
    private const string PackageManager = "Yarn";

    private static readonly Regex SafeNameRegex = new("^[A-Za-z0-9@._~/-]+$", RegexOptions.Compiled);
    /// <summary>
    /// Versions are written inside double quotes in the add command, so these characters, which
    /// could end the quoted value or the line, cause the dependency to be skipped.
    /// </summary>
    private static readonly char[] UnsafeVersionCharacters = { '"', '`', '$', '\r', '\n' };

    private readonly ICommandExecutor _commandExecutor;
    private readonly IJsonFileParser _jsonFileParser;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public YarnCommandExecutor(ICommandExecutor commandExecutor, IExtendedLogger logger, IJsonFileParser jsonFileParser, IScanArgumentsProvider scanArgumentsProvider, IFileSystem fileSystem)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _commandExecutor = commandExecutor;
        _jsonFileParser = jsonFileParser;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task InstallYarnDependencies(string dirPath, bool ignoreDevDependencies)
    {
        // TryGetValue leaves the value null when no extra Yarn arguments are configured, which
        // leaves a trailing space after the install parameters.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Yarn, out var yarnAdditionalArguments);
        var buildArgs = (ignoreDevDependencies ? InstallCommandNoDevDependenciesParameter : InstallCommandParameter) +
                        " " + yarnAdditionalArguments;
        var result = await ExecuteYarnCommand(dirPath, BuildYarnCommand(buildArgs));

        if (result.ExitCode != 0)
        {
            _logger.Warning("Failed to build project using yarn");
            // The thrown exception carries the exact command arguments plus the captured error and
            // output, so the caller can report what Yarn printed.
            throw new BuildDependenciesHierarchyException(
                "Failed build project using yarn",
                ResolvingModuleType.Package,
                $"yarn {buildArgs}",
                result.Error,
                result.Output);
        }
    }

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var output = await GetToolVersionOutput(executionEnvironment, PackageManager, VersionCommand);
        // A null output means the version command failed, and it is reported as an empty version
        // rather than being parsed.
        var version = output == null
            ? string.Empty
            : ToolVersionParser.ParseToolVersion(_logger, PackageManager, output);

        return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager, version);
    }

    public async Task<bool> IsInstalled()
    {
        // Yarn counts as installed exactly when `yarn --version` reports success. Its output is
        // discarded.
        return await GetToolVersionOutput(ExecutionEnvironment.Yarn, PackageManager, VersionCommand) != null;
    }

    public async Task CleanYarnCache(string workingDirectory)
    {
        // Uses the long-run timeout. A non-zero exit is only logged, so the fallback flow
        // continues with whatever cache remains.
        var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, "yarn cache clean", ExecutionEnvironment.Yarn), new CommandExecutionTimeout(CommandExecutionTimeoutType.LongRun));
        if (commandResult.ExitCode != 0)
        {
            _logger.Info("Failed to clean yarn cache.");
        }
    }

    public async Task<string> GetYarnRegistryInUse(string dirPath)
    {
        return await GetRegistry(dirPath, "yarn config get registry");
    }

    public async Task<string> GetNpmRegistryInUse(string dirPath)
    {
        return await GetRegistry(dirPath, "npm config get registry");
    }

    public async Task<IEnumerable<MissingPackage>> InstallMainFileDependencies(string workingDirectory, string fileContent, bool ignoreDevDependencies, bool useDefaultRegistry)
    {
        // Returns an empty PackageJsonDto for null or empty content, so an empty manifest yields
        // no installs rather than an error.
        var jsonManifest = ParsePackageJsonFile(fileContent);

        var failedToInstall = new List<MissingPackage>();
        var failedMainInstall = await InstallMainDependencies(workingDirectory, jsonManifest?.Dependencies, useDefaultRegistry);
        failedToInstall.AddRange(failedMainInstall);
        if (!ignoreDevDependencies)
        {
            // Dev dependencies are installed in a second pass with `--dev` appended, and their
            // failures are added after the regular ones.
            failedMainInstall = await InstallMainDependencies(workingDirectory, jsonManifest?.DevDependencies, useDefaultRegistry, isDev: true);
            failedToInstall.AddRange(failedMainInstall);
        }
        return failedToInstall;
    }

    public async Task<IDictionary<string, IEnumerable<MissingPackage>>> InstallWorkspacesFilesDependencies(string workingDirectory,
        IReadOnlySet<WorkspaceFile> workspacesFiles, bool ignoreDevDependencies, bool useDefaultRegistry)
    {
        var failedToInstall = new Dictionary<string, IEnumerable<MissingPackage>>();
        foreach (var workspaceDto in workspacesFiles)
        {
            var path = workspaceDto.RelativePath;
            var content = workspaceDto.OriginalContent;

            var failedToInstallWorkspace = new List<MissingPackage>();
            var jsonManifest = ParsePackageJsonFile(content);
            // Without a `name` in the manifest, the workspace name is the folder that holds the
            // file, e.g. `packages/foo/package.json` gives `foo`.
            var workspace = string.IsNullOrEmpty(jsonManifest.Name) ? _fileSystem.Path.GetFileName(_fileSystem.Path.GetDirectoryName(path)) : jsonManifest.Name;
            var failedMainInstall = await InstallWorkspaceDependencies(workingDirectory, workspace, jsonManifest.Dependencies, useDefaultRegistry);
            failedToInstallWorkspace.AddRange(failedMainInstall);

            if (!ignoreDevDependencies)
            {
                failedMainInstall = await InstallWorkspaceDependencies(workingDirectory, workspace, jsonManifest.DevDependencies, useDefaultRegistry,
                    true);
                failedToInstallWorkspace.AddRange(failedMainInstall);
            }
            // Keyed by RelativePath. Dictionary.Add throws if two workspace files share the same
            // relative path.
            failedToInstall.Add(path, failedToInstallWorkspace);
        }
        return failedToInstall;
    }

    private PackageJsonDto ParsePackageJsonFile(string fileContent)
    {
        return !string.IsNullOrEmpty(fileContent) ? _jsonFileParser.ParseString<PackageJsonDto>(fileContent) : new PackageJsonDto();
    }

    private static string BuildYarnCommand(string args)
    {
        return $"yarn {args}";
    }

    private string BuildYarnCommand(string installCommand, string dependencyName, string dependencyVersion)
    {
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Yarn, out var yarnAdditionalArguments);
        // Example: base `yarn add ... -W`, no extra arguments, `lodash` and `^4.17.0` give `yarn
        // add ... -W  lodash@"^4.17.0"`. The null extra arguments leave a double space.
        return $"{installCommand} {yarnAdditionalArguments} {dependencyName}@\"{dependencyVersion}\"";
    }

    private static bool IsSafeName(string name)
    {
        // Null names are rejected. An empty name also fails because the pattern needs one or more
        // characters.
        return name != null && SafeNameRegex.IsMatch(name);
    }

    private static bool IsSafeVersion(string version)
    {
        // Null versions pass this check, while any occurrence of a listed character fails it.
        return version == null || version.IndexOfAny(UnsafeVersionCharacters) < 0;
    }

    private Task<List<MissingPackage>> InstallMainDependencies(string workingDirectory, IDictionary<string, string> dependencies, bool useDefaultRegistry, bool isDev = false)
    {
        // `-W` lets `yarn add` modify the workspace root manifest instead of refusing at the root
        // of a workspaces project.
        var baseCommand = $"yarn {YarnCommandExecutor.AddCommandParameter} -W";
        return InstallDependencies(workingDirectory, baseCommand, dependencies, useDefaultRegistry, isDev);
    }

    private Task<List<MissingPackage>> InstallWorkspaceDependencies(string workingDirectory, string workspace, IDictionary<string, string> dependencies, bool useDefaultRegistry, bool isDev = false)
    {
        if (!IsSafeName(workspace))
        {
            _logger.Warning($"Skipped yarn workspace with unsupported characters: {workspace}");
            // A rejected workspace name reports every one of its dependencies as missing, so none
            // of them are attempted.
            return Task.FromResult(dependencies?.Select(d => new MissingPackage(d.Key, d.Value, isDev)).ToList() ?? new List<MissingPackage>());
        }

        var baseCommand = $"yarn workspace {workspace} {YarnCommandExecutor.AddCommandParameter}";
        return InstallDependencies(workingDirectory, baseCommand, dependencies, useDefaultRegistry, isDev);
    }

    private async Task<List<MissingPackage>> InstallDependencies(string workingDirectory, string installCommand, IDictionary<string, string> dependencies, bool useDefaultRegistry, bool isDev = false)
    {
        var failedToInstall = new List<MissingPackage>();
        // A manifest without this section yields no failures.
        if (dependencies == null)
        {
            return failedToInstall;
        }

        if (isDev)
        {
            installCommand += " --dev";
        }

        if (useDefaultRegistry)
        {
            // The flag is appended after `--dev`, so both can appear. The dependency name and
            // version are appended per package later.
            installCommand += " --registry https://registry.yarnpkg.com";
        }

        // Packages are added one at a time and in order. A failure does not stop the loop, so the
        // result lists every skipped or failed package.
        foreach (var (name, value) in dependencies)
        {
            if (!IsSafeName(name) || !IsSafeVersion(value))
            {
                failedToInstall.Add(new MissingPackage(name, value, isDev));
                _logger.Warning($"Skipped yarn dependency with unsupported characters. Dependency name: {name}; Dependency version: {value}");
                continue;
            }

            var result = await ExecuteYarnCommand(workingDirectory, BuildYarnCommand(installCommand, name, value));
            if (result.ExitCode != 0)
            {
                failedToInstall.Add(new MissingPackage(name, value, isDev));
                _logger.Warning($"Failed to install yarn dependency. Dependency name: {name}; Dependency version: {value}");
            }
        }

        return failedToInstall;
    }

    private Task<CommandResult> ExecuteYarnCommand(string workingDirectory, string command)
    {
        _logger.Info($"Executing `{command}` in {nameof(workingDirectory)}={workingDirectory}");
        var commandInfo = new CommandRequest(workingDirectory, command, ExecutionEnvironment.Yarn);
        // No explicit timeout is passed here, unlike the registry and version lookups.
        return _commandExecutor.ExecuteCommand(commandInfo);
    }

    private async Task<string> GetRegistry(string dirPath, string command)
    {
        var commandResult =
            await _commandExecutor.ExecuteCommand(new CommandRequest(dirPath, command, ExecutionEnvironment.Yarn),
                new CommandExecutionTimeout(CommandExecutionTimeoutType.Medium));
        if (commandResult.ExitCode == 0)
        {
            // The registry URL is lowercased and returned as Yarn or npm printed it. A non-zero
            // exit gives an empty string, which callers treat as having no registry to test.
            return commandResult.Output.ToLower();
        }

        _logger.Warning($"Failed to execute Yarn command `{command}` in {nameof(dirPath)}={dirPath}");

        return string.Empty;
    }

    private async Task<string> GetToolVersionOutput(ExecutionEnvironment executionEnvironment,
        string packageManager, string command, string tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);
        // Runs with an empty working directory and a medium timeout, and checks Success rather
        // than the exit code. The tool argument only feeds the log messages.
        var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, command, executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Medium));
        if (commandResult.Success)
        {
            return commandResult.Output;
        }

        _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
        return null;
    }
}
