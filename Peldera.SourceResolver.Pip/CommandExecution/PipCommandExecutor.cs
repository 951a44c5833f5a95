/*
 * Runs pip and related Python tooling as shell commands for one Python toolchain. It checks that
 * the tool is present and reads its versions, creates a virtualenv, and installs the pipdeptree
 * and graphviz helper modules. It installs project dependencies in one of three ways: one by one
 * through a generated bash script, from a requirements file, or through setup tools. It also reads
 * project metadata and produces the pipdeptree text tree or dot graph. Nearly every command is
 * prefixed by CombineCommandWithActivation with the activate script under venvPath, so that
 * environment must already exist. Every command runs through the shared command executor in the
 * execution environment held by the pip executable service.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using System.IO.Abstractions;
using System.Text;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal sealed class PipCommandExecutor : IPipCommandExecutor, IExecutionEnvironmentInfoCommandExecutor
{
    private const string CreateVirtualEnvCommand = "-m virtualenv {0}";
    /// <summary>
    /// In ExecuteScriptCommand, {0} receives the dictionary value and {1} the dictionary key (the
    /// package), so the value is written before the package name on the pip command line.
    /// </summary>
    private const string InstallCommand = "-m pip install {0} {1} --no-input --no-cache-dir";
    private const string InstallSetupToolsCommand = "-m pip install {0} --no-input --no-cache-dir";
    private const string InstallRequirementsFileCommand = "-m pip install -r {0} --no-input --no-cache-dir";
    /// <summary>
    /// {0} is the version pinned with ==, taken from the scan arguments when set, otherwise from
    /// the executable service default.
    /// </summary>
    private const string InstallGraphvizModuleCommand = "-m pip install graphviz=={0} --no-cache-dir";
    private const string InstallPipDepTreeModuleCommand = "-m pip install pipdeptree=={0} --no-cache-dir";
    private const string InstallMetadataModuleCommand = "-m pip install importlib_metadata --no-input --no-cache-dir";
    private const string UninstallMetadataModuleCommand = "-m pip uninstall importlib_metadata zipp --yes";
    /// <summary>
    /// The -e list must stay the last argument, because GenerateDependencyTree appends
    /// ",projectName" to the end of the command to extend this comma-separated list.
    /// </summary>
    private const string GetDependenciesTreeCommand = "-m pipdeptree -e pip,pipdeptree,setuptools,wheel,graphviz";
    private const string GetDependenciesGraphCommand = "-m pipdeptree --graph-output dot -e pip,pipdeptree,setuptools,wheel,graphviz";

    private static readonly string MatchPipErrorManifestRequireDifferentPython = "(?:ERROR: Could not find a version that satisfies the requirement python)";
    private static readonly string MatchPipErrorPackageRequireDifferentPython = "(?:ERROR: Ignored the following versions that require a different python version)";
    private static readonly string MatchSetupToolsErrorManifestRequireDifferentPython = "(?:ERROR: Package (?:.*) requires a different Python)";
    /// <summary>
    /// Matches any one of three pip or setuptools messages that mean the installed Python does not
    /// fit the project or a package; CheckPythonVersionSupportOnCommandResult searches both stderr
    /// and stdout with it.
    /// </summary>
    private static readonly Regex PythonVersionNotSupportedRegex = new($"{MatchPipErrorManifestRequireDifferentPython}|{MatchPipErrorPackageRequireDifferentPython}|{MatchSetupToolsErrorManifestRequireDifferentPython}", RegexOptions.Compiled);

    /// <summary>
    /// Greedy capture up to the last closing parenthesis, e.g. "pip 23.0 from /x (python 3.11)"
    /// yields "3.11".
    /// </summary>
    private static readonly Regex ParsePythonVersionRegex = new(@"\(python\s(?<version>.*)\)", RegexOptions.Compiled);
    /// <summary>
    /// Lazy capture between "pip " and the next whitespace, e.g. "pip 23.0 from /x (python 3.11)"
    /// yields "23.0".
    /// </summary>
    private static readonly Regex ParsePipVersionRegex = new(@"^pip\s(?<version>.*?)\s", RegexOptions.Compiled);
    private const string Language = "Python";
    private const string PackageManager = "Pip";

    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IPipExecutableService _commandsProvider;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IEmbeddedResourceProvider _embeddedResourceProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly IFeatureFlags _featureFlags;

    public PipCommandExecutor(IOperatingSystemProvider operatingSystemProvider, IScanArgumentsProvider scanArgumentsProvider, IPipExecutableService commandsProvider, ICommandExecutor commandExecutor, IExtendedLogger logger, IEmbeddedResourceProvider embeddedResourceProvider, IFileSystem fileSystem, IFeatureFlagsProvider featureFlagsProvider)
    {
        // Scan arguments and feature flags are read once here, so later changes made by the
        // providers are not seen by this instance.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _operatingSystemProvider = operatingSystemProvider;
        _commandsProvider = commandsProvider;
        _commandExecutor = commandExecutor;
        _logger = logger;
        _embeddedResourceProvider = embeddedResourceProvider;
        _fileSystem = fileSystem;
        _featureFlags = featureFlagsProvider.GetFeatureFlags();
    }

    /// <summary>
    /// Runs the verification command in the given environment, not the service's own environment.
    /// If that command fails, both the pip and Python versions are empty strings while the language
    /// settings are still filled in.
    /// </summary>
    public async Task<ExecutionEnvironmentInfo?> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var getPipInfoCommand =
            _commandsProvider.GetInstallationVerificationCommand();

        var output = await GetToolVersionOutput(executionEnvironment, PackageManager, getPipInfoCommand);
        var pipVersion = output is not null
            ? ToolVersionParser.ParseToolVersion(_logger, PackageManager, output, ParsePipVersionRegex)
            : string.Empty;
        var languageVersion = output is not null
            ? ToolVersionParser.ParseToolVersion(_logger, Language, output, ParsePythonVersionRegex)
            : string.Empty;

        var languageVersionDefault = _featureFlags.LanguageVersionsEnable ? Constants.DefaultLanguageVersionFeatureFlagOn : Constants.DefaultLanguageVersionFeatureFlagOff;
        var pythonLanguageVersion = _scanArguments.ProjectSettings.LanguageVersions.PythonLanguageVersion;
        // The project's Python version is used only when the feature flag is on and the setting is
        // non-empty. Otherwise the default constant matching the flag state is used, e.g. flag off
        // with setting "3.12" still gives the flag-off default.
        var languageToUse = _featureFlags.LanguageVersionsEnable && !string.IsNullOrEmpty(pythonLanguageVersion) ? pythonLanguageVersion : languageVersionDefault;

        return ExecutionEnvironmentInfo.Empty
            .WithPackageManagerInfo(PackageManager, pipVersion)
            .WithLanguageInfo(Language, languageVersion, languageVersionDefault, pythonLanguageVersion, languageToUse);
    }

    /// <summary>
    /// Reports true only when the verification command succeeded in the service's current execution
    /// environment; PipCommandExecutorFactory relies on this to pick a toolchain.
    /// </summary>
    public async Task<bool> IsInstalled()
    {
        var getPipInfoCommand = _commandsProvider.GetInstallationVerificationCommand();

        var output = await GetToolVersionOutput(_commandsProvider.ExecutionEnvironment, PackageManager, getPipInfoCommand);

        return output is not null;
    }

    public async Task CreateVirtualEnv(string envName, string workingDirectory)
    {
        // Uses the bare executable without activation, because the virtualenv does not exist yet;
        // envName is resolved relative to workingDirectory.
        var createVirtualEnvCommand = _commandsProvider.GetExecutable() + " " + string.Format(CreateVirtualEnvCommand, envName);

        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, createVirtualEnvCommand, _commandsProvider.ExecutionEnvironment), new CommandExecutionTimeout(CommandExecutionTimeoutType.Standard));

        if (result.ExitCode != 0)
        {
            // Any non-zero exit is reported as a prerequisite failure carrying the command, stderr
            // and stdout.
            throw new PrerequisiteException( "Failed to create virtual env.", ResolvingModuleType.Package, createVirtualEnvCommand, result.Error, result.Output);
        }
    }

    public async Task InstallPipDependencyTreeModule(IDictionary<string, string> proxyEnvVars, string venvPath, string workingFolder)
    {
        // A version given in the scan arguments overrides the executable service default.
        var pipDepTreeVersion = _scanArguments.PipDepTreeVersion ?? _commandsProvider.GetPipDepTreeDefaultVersion();
        var installDependencyTreeModuleArgs = string.Format(InstallPipDepTreeModuleCommand, pipDepTreeVersion);
        var installDependencyTreeModuleCommand = CombineCommandWithActivation(venvPath, installDependencyTreeModuleArgs);

        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installDependencyTreeModuleCommand, proxyEnvVars, _commandsProvider.ExecutionEnvironment));

        if (result.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to install pip dependency tree", ResolvingModuleType.Package, installDependencyTreeModuleCommand, result.Error, result.Output);
        }
    }

    public async Task InstallGraphvizModule(IDictionary<string, string> proxyEnvVars, string venvPath, string workingFolder)
    {
        var graphvizVersion = _scanArguments.GraphvizVersion ?? _commandsProvider.GetGraphvizDefaultVersion();
        var installGraphvizModuleArgs = string.Format(InstallGraphvizModuleCommand, graphvizVersion);
        var installGraphvizModuleCommand = CombineCommandWithActivation(venvPath, installGraphvizModuleArgs);

        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installGraphvizModuleCommand, proxyEnvVars, _commandsProvider.ExecutionEnvironment), new CommandExecutionTimeout(CommandExecutionTimeoutType.Standard));

        if (result.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to install graphviz", ResolvingModuleType.Package, installGraphvizModuleCommand, result.Error, result.Output);
        }
    }

    public async Task<CommandResult> ExecuteScriptCommand(IDictionary<string, string> proxyEnvVars, Dictionary<string, string> dependencyList, string additionalParameters, string workingFolder, string venvPath, CancellationToken cancellationToken)
    {
        // Loads the InstallOneByOne.sh template, fills its {packages} and {packagesCount}
        // placeholders, writes it to a random file in workingFolder, runs it with bash, deletes it
        // and then checks the result for Python-version problems.
        using var reader = new StreamReader(_embeddedResourceProvider.GetResourceStream<IAssemblyAnchor>("Templates.InstallOneByOne.sh"));
        var scriptContent = await reader.ReadToEndAsync(cancellationToken);

        var scriptFile = _fileSystem.Path.Combine(workingFolder, _fileSystem.Path.GetRandomFileName());
        // The using scope deletes the script even if a later step throws; the delete action checks
        // for existence first, so the explicit Dispose below and this one do not both try to
        // delete.
        using var disposableScriptFile = new Disposable(DeleteFile(scriptFile), _logger);

        var packageArrayContent = new StringBuilder();
        var count = 0;

        foreach (var (key, value) in dependencyList)
        {
            var (package, module) = (key, value);
            var installCommand = string.Format(InstallCommand, module, package);
            // TrimEnd drops the trailing space left when additionalParameters is empty.
            var installCommandWithActivation = (CombineCommandWithActivation(venvPath, installCommand) + " " + additionalParameters).TrimEnd();
            // Each dependency becomes two entries, index:0 holding the package name with
            // backslashes removed and index:1 the full activated install command. For two packages
            // the indices are 0 and 1 and {packagesCount} becomes 2.
            packageArrayContent.Append("packages[").Append(count).Append(":0]=").AppendLine(QuoteForScript(package.Replace("\\", "")));
            packageArrayContent.Append("packages[").Append(count).Append(":1]=").AppendLine(QuoteForScript(installCommandWithActivation));
            count++;
        }

        scriptContent = scriptContent.Replace("{packages}", packageArrayContent.ToString());
        scriptContent = scriptContent.Replace("{packagesCount}", count.ToString());

        // The file is written under workingFolder, which must be writable; it is removed after the
        // script run.
        await _fileSystem.File.WriteAllTextAsync(scriptFile, scriptContent, cancellationToken);

        var runScriptCommand = "bash " + PathUtil.SanitizeFilePath(_operatingSystemProvider, scriptFile);
        _logger.Info($"Executing `{runScriptCommand}` in {nameof(workingFolder)}={workingFolder}");

        var commandRequest = new CommandRequest(workingFolder, runScriptCommand, proxyEnvVars, _commandsProvider.ExecutionEnvironment);
        var result = await _commandExecutor.ExecuteCommand(commandRequest);

        // The script is deleted before the result check, because that check may throw.
        disposableScriptFile.Dispose();

        CheckPythonVersionSupportOnCommandResult(result, runScriptCommand, workingFolder);
        
        return result;
    }

    /// <summary>
    /// Resolves the installed dependency tree with pipdeptree in the activated venv. With
    /// projectName "myproj", the exclusion list ends in ",graphviz,myproj", so the project itself
    /// is left out of the output. A non-zero exit throws BuildDependenciesHierarchyException.
    /// </summary>
    public async Task<CommandResult> GenerateDependencyTree(string venvPath, string workingFolder, string? projectName = null)
    {
        var dependencyTreeResolveCommand = CombineCommandWithActivation(venvPath, GetDependenciesTreeCommand);

        if (!string.IsNullOrEmpty(projectName))
        {
            dependencyTreeResolveCommand += "," + projectName;
        }

        var result = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(workingFolder, dependencyTreeResolveCommand, _commandsProvider.ExecutionEnvironment), new CommandExecutionTimeout(CommandExecutionTimeoutType.Standard));

        if (result.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException("Failed to resolve pip dependency tree", ResolvingModuleType.Package, dependencyTreeResolveCommand, result.Error, result.Output);
        }

        return result;
    }

    /// <summary>
    /// Same flow as GenerateDependencyTree but asks pipdeptree for dot graph output, and it uses
    /// the same error message on failure.
    /// </summary>
    public async Task<CommandResult> GenerateDependencyGraph(string venvPath, string workingFolder, string? projectName = null)
    {
        var dependencyTreeResolveCommand = CombineCommandWithActivation(venvPath, GetDependenciesGraphCommand);

        if (!string.IsNullOrEmpty(projectName))
        {
            dependencyTreeResolveCommand += "," + projectName;
        }

        var result = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(workingFolder, dependencyTreeResolveCommand, _commandsProvider.ExecutionEnvironment), new CommandExecutionTimeout(CommandExecutionTimeoutType.Standard));

        if (result.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException("Failed to resolve pip dependency tree", ResolvingModuleType.Package, dependencyTreeResolveCommand, result.Error, result.Output);
        }

        return result;
    }

    public async Task<CommandResult> InstallRequirementsFile(IDictionary<string, string>? proxyEnvVars, string? pipAdditionalParameters, string requirementsFilePath, string workingFolder, string venvPath)
    {
        // The command runs inside workingFolder, so the path is made relative to it, e.g. working
        // folder "/src" and file "/src/app/requirements.txt" give "app/requirements.txt".
        requirementsFilePath = Path.GetRelativePath(workingFolder, requirementsFilePath);
        var installRequirementsFileCommand = string.Format(InstallRequirementsFileCommand, PathUtil.SanitizeFilePath(_operatingSystemProvider, requirementsFilePath));
        var installRequirementsFileCommandWithActivation = CombineCommandWithActivation(venvPath, installRequirementsFileCommand);
        // A null pipAdditionalParameters concatenates as an empty string, leaving only a trailing
        // space.
        var installCommand = installRequirementsFileCommandWithActivation + " " + pipAdditionalParameters;

        _logger.Info($"Executing `{installCommand}` in {nameof(workingFolder)}={workingFolder}");

        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installCommand, proxyEnvVars, _commandsProvider.ExecutionEnvironment));

        // Throws on a non-zero exit, and only logs a warning when pip succeeded but reported a
        // Python-version mismatch.
        CheckPythonVersionSupportOnCommandResult(result, installCommand, workingFolder);

        return result;
    }

    public async Task<CommandResult> InstallUsingSetupTools(IDictionary<string, string>? proxyEnvVars, string? pipAdditionalParameters, string workingFolder, string options, string venvPath)
    {
        // options takes the place of the package specifier in the install command.
        var installSetupToolsCommand = string.Format(InstallSetupToolsCommand, options);
        var installSetupToolsCommandWithActivation = CombineCommandWithActivation(venvPath, installSetupToolsCommand);
        var installCommand = installSetupToolsCommandWithActivation + " " + pipAdditionalParameters;

        _logger.Info($"Executing `{installCommand}` in {nameof(workingFolder)}={workingFolder}");

        var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installCommand, proxyEnvVars, _commandsProvider.ExecutionEnvironment));

        CheckPythonVersionSupportOnCommandResult(result, installCommand, workingFolder);

        return result;
    }

    /// <summary>
    /// Installs importlib_metadata, runs a Python one-liner that prints the project's
    /// Provides-Extra and Requires-Dist values, then uninstalls importlib_metadata and zipp again.
    /// The metadata command's exit code is not checked, while install or uninstall failures throw.
    /// </summary>
    public async Task<CommandResult> GetProjectMetadataFromSetupTools(IDictionary<string, string>? proxyEnvVars, string workingFolder, string projectName, string venvPath)
    {
        await InstallPipMetadataModule(proxyEnvVars, venvPath, workingFolder);

        var getProjectMetadataCommand = CombineCommandWithActivation(venvPath, ScriptToGetProjectMetadata(projectName));

        _logger.Info($"Executing `{getProjectMetadataCommand}` in {nameof(workingFolder)}={workingFolder}");

        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(workingFolder, getProjectMetadataCommand, proxyEnvVars, _commandsProvider.ExecutionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Standard)
        );

        await UninstallPipMetadataModule(proxyEnvVars, venvPath, workingFolder);

        return result;
    }

    private async Task InstallPipMetadataModule(IDictionary<string, string>? proxyEnvVars, string venvPath, string workingFolder)
    {
        var installMetadataCommand = CombineCommandWithActivation(venvPath, InstallMetadataModuleCommand);

        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(workingFolder, installMetadataCommand, proxyEnvVars, _commandsProvider.ExecutionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Standard)
        );

        if (result.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to install pip metadata module", ResolvingModuleType.Package, InstallMetadataModuleCommand, result.Error, result.Output);
        }
    }

    private async Task UninstallPipMetadataModule(IDictionary<string, string>? proxyEnvVars, string venvPath, string workingFolder)
    {
        var uninstallMetadataCommand = CombineCommandWithActivation(venvPath, UninstallMetadataModuleCommand);

        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(workingFolder, uninstallMetadataCommand, proxyEnvVars, _commandsProvider.ExecutionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Standard)
        );

        if (result.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to uninstall pip metadata module", ResolvingModuleType.Package, UninstallMetadataModuleCommand, result.Error, result.Output);
        }
    }

    /// <summary>
    /// The project name is passed to Python as hex and decoded there with bytearray.fromhex. This
    /// keeps quotes or shell characters in the name from breaking the -c string, e.g. "ab" becomes
    /// "6162".
    /// </summary>
    private string ScriptToGetProjectMetadata(string projectName)
    {
        var projectNameHex = Convert.ToHexString(Encoding.UTF8.GetBytes(projectName));
        var script = "import importlib_metadata; " +
                     $"metadata = importlib_metadata.metadata(bytearray.fromhex('{projectNameHex}').decode('utf-8')); " +
                     "providesExtra = metadata.get_all('Provides-Extra'); " +
                     "print(f'Provides-Extra: {providesExtra}'); " +
                     "requiresDist = metadata.get_all('Requires-Dist'); " +
                     "print(f'Requires-Dist: {requiresDist}');";

        // The script uses only single quotes inside, so it can be wrapped in double quotes for
        // python -c.
        return "-c \"" + script + "\"";
    }

    /// <summary>
    /// Prefixes the command with virtualenv activation, e.g. venvPath "env" on Linux gives ".
    /// env/bin/activate &amp;&amp; &lt;executable&gt; &lt;command&gt;", and on Windows
    /// "env\Scripts\activate &amp;&amp; &lt;executable&gt; &lt;command&gt;".
    /// </summary>
    private string CombineCommandWithActivation(string venvPath, string command)
    {
        return !_operatingSystemProvider.IsWindows() ? $". {venvPath}/bin/activate && {_commandsProvider.GetExecutable()} {command}" : $"{venvPath}\\Scripts\\activate && {_commandsProvider.GetExecutable()} {command}";
    }

    /// <summary>
    /// POSIX single-quote escaping: each ' becomes '\'' (close, escaped quote, reopen), e.g. it's
    /// becomes 'it'\''s'.
    /// </summary>
    private static string QuoteForScript(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Returns a deferred delete for Disposable; the existence check makes running it again
    /// harmless.
    /// </summary>
    private Action DeleteFile(string file) => () =>
    {
        if (_fileSystem.File.Exists(file))
        {
            _fileSystem.DeleteFile(file, _logger);
        }
    };

    /// <summary>
    /// Runs the command with an empty working directory and the quick timeout, and returns stdout
    /// only when the result reports success. Otherwise it logs the failure and returns null, which
    /// callers treat as "not installed".
    /// </summary>
    private async Task<string?> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string? tool = null)
    {

        _logger.PackageManagerExecutingCommand(packageManager, command, tool, null, null);
        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(string.Empty, command, executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Quick));

        if (result.Success)
        {
            return result.Output;
        }

        _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool, null, null);

        return null;
    }

    /// <summary>
    /// success here means a Python-version mismatch message was found in stderr or stdout. A
    /// non-zero exit with a match throws LanguageVersionException after a warning, and a non-zero
    /// exit without one throws InstallDependenciesFailureException. A zero exit with a match only
    /// logs a warning, and a zero exit without one does nothing.
    /// </summary>
    private void CheckPythonVersionSupportOnCommandResult(CommandResult result, string command, string workingFolder)
    {
        var message = $"Python language version installed is not supported for this project: {workingFolder}";

        var success = PythonVersionNotSupportedRegex.Match(result.Error).Success || PythonVersionNotSupportedRegex.Match(result.Output).Success;

        if (result.ExitCode != 0)
        {
            if (!success)
            {
                throw new InstallDependenciesFailureException($"Pip package manager failed", ResolvingModuleType.Package, command, result.Error, result.Output);
            }

            _logger.Warning(message);
            throw new LanguageVersionException($"Pip package manager failed - {message}", ResolvingModuleType.Package, Language, command, result.Error, result.Output);
        }

        if (success)
        {
            _logger.Warning(message);
        }
    }
}
