/*
 * Builds pip and virtualenv command lines for one Python executable and sends each one as a
 * CommandRequest through ICommandExecutor in a working folder. Every command except environment
 * creation is prefixed with the environment's activate script by CombineCommandWithActivation.
 * CreateVirtualEnv must therefore run first, and InstallPipDependencyTreeModule must run before
 * GenerateDependencyTree. Setup steps and tree generation throw on a nonzero exit code. The
 * install calls and the metadata query return CommandResult for the caller to judge. Index URLs
 * from the shared IPipExtraArgumentsProvider are added only by ExecutePipCommand.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal sealed class PipCommandExecutor : IPipCommandExecutor
{
    /// <summary>
    /// Templates are filled with string.Format. CreateVirtualEnvCommand is prefixed with the bare
    /// executable, and the rest go through CombineCommandWithActivation, which also adds the
    /// executable.
    /// </summary>
    private const string CreateVirtualEnvCommand = "-m virtualenv {0}";
    private const string InstallCommand = "-m pip install {0} {1} --no-input";
    private const string InstallSetupToolsCommand = "-m pip install {0} --no-input";
    private const string InstallRequirementsFileCommand = "-m pip install -r {0} --no-input";
    private const string InstallPipDepTreeModuleCommand = "-m pip install pipdeptree=={0}";
    private const string InstallMetadataModuleCommand = "-m pip install importlib_metadata --no-input";
    private const string UninstallMetadataModuleCommand = "-m pip uninstall importlib_metadata zipp --yes";
    /// <summary>
    /// -e lists packages to leave out of the tree. GenerateDependencyTree relies on this string
    /// ending with that list, so it can append one more name after a comma.
    /// </summary>
    private const string GetDependenciesTreeCommand = "-m pipdeptree -e pipdeptree,setuptools,wheel";

    private static readonly Regex UrlCredentialsRegex = new(@"(?<=://)[^/\s@]+@");
    /// <summary>
    /// Matches any character other than letters, digits, '.', '_' and '-'. SanitizeProjectName
    /// deletes these so a name adds no quotes, spaces or separators to a command or to the quoted
    /// Python literal.
    /// </summary>
    private static readonly Regex InvalidProjectNameCharsRegex = new(@"[^A-Za-z0-9._-]");


    /// <summary>
    /// The factory passes the same instance to every executor it builds. The index URLs it has
    /// gathered are read on each ExecutePipCommand call.
    /// </summary>
    private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;

    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IPipExecutableService _commandsProvider;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    public PipCommandExecutor(IPipExtraArgumentsProvider pipExtraArgumentsProvider,
        IOperatingSystemProvider operatingSystemProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IPipExecutableService commandsProvider,
        ICommandExecutor commandExecutor,
        IExtendedLogger logger)
    {
        _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
        _operatingSystemProvider = operatingSystemProvider;
        // Scan arguments are fetched once here and used later for the pipdeptree version.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _commandsProvider = commandsProvider;
        _commandExecutor = commandExecutor;
        _logger = logger;
    }

    /// <summary>
    /// Runs the bare executable rather than the activation prefix because the environment does not
    /// exist yet. A nonzero exit code becomes a PrerequisiteException that carries the command, its
    /// error output and its standard output.
    /// </summary>
    public async Task CreateVirtualEnv(string envName, string workingFolder)
    {
        var createVirtualEnvCommand = _commandsProvider.GetExecutable() + " " + string.Format(CreateVirtualEnvCommand, envName);
        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, createVirtualEnvCommand));
        if (result.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to create virtual env.", ResolvingModuleType.Pip, createVirtualEnvCommand, result.Error, result.Output);
        }
    }

    public async Task InstallPipDependencyTreeModule(IDictionary<string, string>? proxyEnvVars, string envName, string workingFolder)
    {
        // A PipDepTreeVersion in the scan arguments overrides the executable service's default,
        // and the chosen version is pinned with ==.
        var pipDepTreeVersion = _scanArguments.PipDepTreeVersion ?? _commandsProvider.GetPipDepTreeDefaultVersion();

        var installPipDepTreeModuleCommand = string.Format(InstallPipDepTreeModuleCommand, pipDepTreeVersion);
        var installDependencyTreeModuleCommand = CombineCommandWithActivation(envName, installPipDepTreeModuleCommand);
        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installDependencyTreeModuleCommand, proxyEnvVars));

        if (result.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to install pip dependency tree", ResolvingModuleType.Pip, installDependencyTreeModuleCommand, result.Error, result.Output);
        }
    }

    public Task<CommandResult> ExecutePipCommand(IDictionary<string, string>? proxyEnvVars, string pipAdditionalParameters, string requirementId, string workingFolder, string envName)
    {
        // Produces install <index args> <requirementId> --no-input. When no index URL is known,
        // the first placeholder is empty. The result is returned unchecked, so the caller must
        // inspect ExitCode.
        var installCommand = string.Format(InstallCommand, _pipExtraArgumentsProvider.GetArguments(), requirementId);
        var installCommandWithPipCommandParameters = CombineCommandWithActivation(envName, installCommand) + " " + pipAdditionalParameters;
        // The command is masked before logging because index URLs or extra parameters can carry
        // user:password@ parts.
        _logger.Info($"Executing `{MaskCredentials(installCommandWithPipCommandParameters)}` in {nameof(workingFolder)}={workingFolder}");
        return _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installCommandWithPipCommandParameters, proxyEnvVars));
    }

    public async Task<CommandResult> GenerateDependencyTree(string envName, string workingFolder, string? projectName = null)
    {
        // For example, on Linux with envName venv this gives: source venv/bin/activate &&
        // <executable> -m pipdeptree -e pipdeptree,setuptools,wheel.
        var dependencyTreeResolveCommand = CombineCommandWithActivation(envName, GetDependenciesTreeCommand);
        if (!string.IsNullOrEmpty(projectName))
        {
            // For example, projectName my-app extends the exclusion list to
            // pipdeptree,setuptools,wheel,my-app, which leaves the project itself out of the tree.
            // Characters outside [A-Za-z0-9._-] are dropped first.
            dependencyTreeResolveCommand = dependencyTreeResolveCommand + "," + SanitizeProjectName(projectName);
        }

        // Unlike the install calls, this uses the executor's output-file variant and throws
        // BuildDependenciesHierarchyException on a nonzero exit.
        var result = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(workingFolder, dependencyTreeResolveCommand));
        if (result.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException("Failed to resolve pip dependency tree", ResolvingModuleType.Pip, dependencyTreeResolveCommand, result.Error, result.Output);
        }

        return result;
    }

    public Task<CommandResult> InstallRequirementsFile(IDictionary<string, string>? proxyEnvVars, string pipAdditionalParameters, string requirementsFilePath, string workingFolder, string envName)
    {
        // The path is converted to the current OS form before it is placed after -r. No index URL
        // arguments are added here.
        var requirementsFilePathInOsFormat = PathUtil.SanitizeFilePath(_operatingSystemProvider, requirementsFilePath);
        var requirementsFileInstallCommand = string.Format(InstallRequirementsFileCommand, requirementsFilePathInOsFormat);
        var installCommandWithPipCommandParameters = CombineCommandWithActivation(envName, requirementsFileInstallCommand) + " " + pipAdditionalParameters;
        _logger.Info($"Executing `{MaskCredentials(installCommandWithPipCommandParameters)}` in {nameof(workingFolder)}={workingFolder}");
        return _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installCommandWithPipCommandParameters, proxyEnvVars));
    }

    public Task<CommandResult> InstallUsingSetupTools(IDictionary<string, string>? proxyEnvVars, string pipAdditionalParameters, string workingFolder, string options, string envName)
    {
        // options is placed verbatim after install. Unlike ExecutePipCommand, this adds no index
        // URL arguments.
        var installCommand = string.Format(InstallSetupToolsCommand, options);
        var installCommandWithPipCommandParameters = CombineCommandWithActivation(envName, installCommand) + " " + pipAdditionalParameters;
        _logger.Info($"Executing `{MaskCredentials(installCommandWithPipCommandParameters)}` in {nameof(workingFolder)}={workingFolder}");
        return _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installCommandWithPipCommandParameters, proxyEnvVars));
    }

    public async Task<CommandResult> GetProjectMetadataFromSetupTools(
        IDictionary<string, string>? proxyEnvVars,
        string workingFolder,
        string projectName,
        string envName)
    {
        // importlib_metadata is installed before the query, then uninstalled along with zipp
        // afterwards. A failed install throws before the script runs. The query's own exit code is
        // not checked here.
        await InstallPipMetadataModule(proxyEnvVars, envName, workingFolder);

        var commandWithActivation = CombineCommandWithActivation(envName, ScriptToGetProjectMetadata(projectName));
        _logger.Info($"Executing `{commandWithActivation}` in {nameof(workingFolder)}={workingFolder}");

        var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, commandWithActivation, proxyEnvVars));

        await UninstallPipMetadataModule(proxyEnvVars, envName, workingFolder);

        return commandResult;
    }

    private async Task InstallPipMetadataModule(IDictionary<string, string>? proxyEnvVars, string envName, string workingFolder)
    {
        var installDependencyTreeModuleCommand = CombineCommandWithActivation(envName, InstallMetadataModuleCommand);
        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installDependencyTreeModuleCommand, proxyEnvVars));

        if (result.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to install pip metadata module", ResolvingModuleType.Pip, InstallMetadataModuleCommand, result.Error, result.Output);
        }
    }

    private async Task UninstallPipMetadataModule(IDictionary<string, string>? proxyEnvVars, string envName, string workingFolder)
    {
        var uninstallPipModuleCommand = CombineCommandWithActivation(envName, UninstallMetadataModuleCommand);
        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, uninstallPipModuleCommand, proxyEnvVars));

        if (result.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to uninstall pip metadata module", ResolvingModuleType.Pip, UninstallMetadataModuleCommand, result.Error, result.Output);
        }
    }

    /// <summary>
    /// Builds a one-line Python program for -c. It prints the project's Provides-Extra and
    /// Requires-Dist metadata lists, each prefixed with its header name.
    /// </summary>
    private string ScriptToGetProjectMetadata(string projectName)
    {
        var script = "import importlib_metadata; " +
                     $"metadata = importlib_metadata.metadata('{SanitizeProjectName(projectName)}'); " +
                     "providesExtra = metadata.get_all('Provides-Extra'); " +
                     "print(f'Provides-Extra: {providesExtra}'); " +
                     "requiresDist = metadata.get_all('Requires-Dist'); " +
                     "print(f'Requires-Dist: {requiresDist}');";

        // On Windows the script is wrapped in plain double quotes. Other systems get -c \"...\"
        // with the quotes escaped by backslashes.
        return _operatingSystemProvider.IsWindows() ? $"-c \"{script}\"" : $"-c \\\"{script}\\\"";
    }

    /// <summary>
    /// Joins activation and the command with &amp;&amp;, so the command runs only when activation
    /// succeeds. Windows runs envName\Scripts\activate directly, while other systems source
    /// envName/bin/activate.
    /// </summary>
    private string CombineCommandWithActivation(string envName, string command)
    {
        return _operatingSystemProvider.IsWindows()
            ? $@"{envName}\Scripts\activate && {_commandsProvider.GetExecutable()} {command}"
            : $"source {envName}/bin/activate && {_commandsProvider.GetExecutable()} {command}";
    }

    private static string? SanitizeProjectName(string? projectName)
    {
        // Null or empty names pass through unchanged. Otherwise disallowed characters are removed;
        // for example, my pkg';x becomes mypkgx.
        return string.IsNullOrEmpty(projectName) ? projectName : InvalidProjectNameCharsRegex.Replace(projectName, string.Empty);
    }

    private static string MaskCredentials(string command)
    {
        return UrlCredentialsRegex.Replace(command, "***@");
    }

}
