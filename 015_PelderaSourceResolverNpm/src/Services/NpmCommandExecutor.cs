/*
 * Wraps npm and related command lines: checks for node and npm, reads npm config, creates lock
 * files, installs packages and lists the dependency tree as JSON. Every npm call takes the
 * executable to run as npmPath, so the same code can drive plain npm or another npm-compatible
 * script. Command formats carry a {0} slot for an optional --userconfig flag, and extra npm
 * arguments from the scan settings are appended at the end. Failed commands are turned into domain
 * exceptions that carry stderr and stdout, and lock-file failures are first checked for hosts that
 * could not be reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration.CustomArguments;
using RestSharp;

namespace Peldera.SourceResolver.Npm.Services;

public class NpmCommandExecutor : INpmCommandExecutor
{
	/// <summary>
	/// The {0} slot receives the --userconfig flag or an empty string; the NoRegistry variants add
	/// --reg=false.
	/// </summary>
	private const string CreatePackageLockFileFormat = "install --package-lock-only {0}";
	private const string CreatePackageLockFileFormatNoRegistry = "install --reg=false --package-lock-only {0}";
	private const string InstallDependenciesCommandFormat = "install --ignore-scripts {0}";
	private const string InstallDependenciesCommandFormatNoRegistry = "install --reg=false --ignore-scripts {0}";
	private const string CreateDevDependencyTreeJson = "ls --dev --all --json --package-lock";
	private const string CreateProdDependencyTreeJson = "ls --prod --all --json --package-lock";
	/// <summary>
	/// Runs the literal "npm" executable rather than an npmPath.
	/// </summary>
	private const string GetConfiguredRegistry = "npm config get registry";

	// GIT errors
	private const string PrivateArtifactoryGitNotFoundErrorRegex = "fatal: unable to look up (.*?) \\(port";

	// NPM errors
	private const string PrivateArtifactoryNotFoundErrorRegex = "request to (.*?) failed, reason:";

	private readonly ICommandExecutor _commandExecutor;
	private readonly IJsonFileParser _jsonParser;
	private readonly IRestClient _restClient;
	private readonly IExtendedLogger _logger;
	private readonly IScanArguments _scanArguments;

	public NpmCommandExecutor(
		ICommandExecutor commandExecutor,
		IScanArgumentsProvider scanArgumentsProvider,
		IJsonFileParser jsonParser,
		IRestClient restClient,
		IExtendedLogger logger
	)
	{
		_commandExecutor = commandExecutor;
		_jsonParser = jsonParser;
		_restClient = restClient;
		_logger = logger;
		_scanArguments = scanArgumentsProvider.GetScanArguments();
	}

	public Task<bool> IsNodeInstalled() =>
		_commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest("node --version"));

	public Task<bool> IsNpmInstalled(string npmPath) =>
		_commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest($"{npmPath} --version"));

	/// <summary>
	/// Throws PrerequisiteException on a nonzero exit; otherwise any output other than "true", in
	/// any letter case, gives false.
	/// </summary>
	public async Task<bool> GetPackageLockConfigValue(string npmPath, string dirPath)
	{
		CommandResult output = await ExecuteNpmCommand(npmPath, dirPath, "config get package-lock");
		if (output.ExitCode != 0)
		{
			throw new PrerequisiteException(
				"Could not get package-lock config value",
				ResolvingModuleType.Npm,
				$"{npmPath} config get package-lock",
				output.Error,
				output.Output
			);
		}

		return output.Output.ToLower() == "true";
	}

	public Task GeneratePackageLockFile(string npmPath, string dirPath, string configFilePath = null) =>
		GeneratePackageLockFile(npmPath, dirPath, CreatePackageLockFileFormat, configFilePath);

	public Task GeneratePackageLockFileWithoutRegistry(string npmPath, string dirPath, string configFilePath = null) =>
		GeneratePackageLockFile(npmPath, dirPath, CreatePackageLockFileFormatNoRegistry, configFilePath);

	public Task RunInstallCommand(string npmPath, string dirPath, string configFilePath = null) =>
		RunInstallCommand(npmPath, dirPath, InstallDependenciesCommandFormat, configFilePath);

	public Task RunInstallCommandWithoutRegistry(string npmPath, string dirPath, string configFilePath = null) =>
		RunInstallCommand(npmPath, dirPath, InstallDependenciesCommandFormatNoRegistry, configFilePath);

	/// <summary>
	/// Runs "npm ls" twice, once for dev and once for prod dependencies. Dev entries are flagged
	/// and merged into the prod result, and TryAdd keeps the prod entry when a name appears in
	/// both: a package in both lists stays unflagged.
	/// </summary>
	public async Task<NpmListResult> GenerateDependencyTree(string npmPath, string dirPath)
	{
		Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
		var devDependencies = await GetDependencies(npmPath, dirPath, CreateDevDependencyTreeJson);
		var prodDependencies = await GetDependencies(npmPath, dirPath, CreateProdDependencyTreeJson);
		foreach ((string currentDevDependencyName, var currentDevDependency) in devDependencies.Dependencies)
		{
			currentDevDependency.Dev = true;
			prodDependencies.Dependencies.TryAdd(currentDevDependencyName, currentDevDependency);
		}

		return prodDependencies;
	}

	/// <summary>
	/// When no registry can be read, this reports false and sends no request.
	/// </summary>
	public async Task<bool> IsRegistryUnreachable(string dirPath)
	{
		string configuredRegistry = await GetRegistryInUse(dirPath);
		return !string.IsNullOrEmpty(configuredRegistry) &&
		       RegistryIsUnreachable(configuredRegistry);
	}

	/// <summary>
	/// Returns the registry lowercased, or an empty string after logging when the command fails.
	/// </summary>
	private async Task<string> GetRegistryInUse(string dirPath)
	{
		CommandResult commandResult = await _commandExecutor.ExecuteCommand(
			new CommandRequest(dirPath, GetConfiguredRegistry)
		);
		if (commandResult.ExitCode == 0)
		{
			return commandResult.Output.ToLower();
		}

		_logger.Error($"Failed to execute NPM command `{GetConfiguredRegistry}` in {nameof(dirPath)}={dirPath}");
		return string.Empty;
	}

	/// <summary>
	/// Sends a HEAD request; any status other than 200, redirects included, or a WebException
	/// counts as unreachable, while other exceptions propagate.
	/// </summary>
	private bool RegistryIsUnreachable(string url)
	{
		var request = new RestRequest(url, Method.HEAD);
		try
		{
			var response = _restClient.Execute(request);
			return response.StatusCode != HttpStatusCode.OK;
		}
		catch (WebException)
		{
			return true;
		}
	}

	/// <summary>
	/// An empty or null path adds no flag; otherwise the flag ends with a space before the format's
	/// remaining text.
	/// </summary>
	private string GenerateNpmInstallCommand(string installDependenciesCommandFormat, string configFilePath = null)
	{
		string configFilePathStr = "";
		if (!configFilePath.IsNullOrEmpty())
		{
			configFilePathStr += $"--userconfig {configFilePath} ";
		}

		return string.Format(installDependenciesCommandFormat, configFilePathStr);
	}

	private Task<CommandResult> ExecuteNpmCommand(string npmPath, string workingDirectory, string args)
	{
		_logger.Info($"Executing `{npmPath} {args}` in {nameof(workingDirectory)}={workingDirectory}");
		return _commandExecutor.ExecuteCommand(
			new CommandRequest(workingDirectory, $"{npmPath} {args}")
		);
	}

	/// <summary>
	/// Only null yields no flag; unlike GenerateNpmInstallCommand, no trailing space is added.
	/// </summary>
	private static string GenerateConfigurationFileFlag(string configFilePath = null)
	{
		if (configFilePath == null)
		{
			return "";
		}

		return $"--userconfig {configFilePath}";
	}


	/// <summary>
	/// The git host pattern is tried first, then the npm request pattern; if neither matches, a
	/// generic install failure is returned. Regex.Match finds only the first occurrence, so stderr
	/// "fatal: unable to look up repo.local (port 9418" yields a single line, "Can't access host:
	/// repo.local".
	/// </summary>
	private static Exception ParseCreatePackageLockFileError(
		CommandResult processOutput,
		string createPackageLockFileFormat
	)
	{
		Match privateArtifactoryErrorMatch = Regex.Match(
			processOutput.Error,
			PrivateArtifactoryGitNotFoundErrorRegex
		);

		if (!privateArtifactoryErrorMatch.Success)
		{
			privateArtifactoryErrorMatch = Regex.Match(
				processOutput.Error,
				PrivateArtifactoryNotFoundErrorRegex
			);
			if (!privateArtifactoryErrorMatch.Success)
			{
				return new InstallDependenciesFailureException(
					$"Failed to create package lock file",
					ResolvingModuleType.Npm,
					createPackageLockFileFormat,
					processOutput.Error,
					processOutput.Output
				);
			}
		}

		var privateErrors = privateArtifactoryErrorMatch
			.Groups[1]
			.Captures
			.Select(x => $"Can't access host: {x.Value}");

		return new PrivateArtifactoryInaccessibleException(
			$"{$"Failed to create package lock file"} {Environment.NewLine} {string.Join($"{Environment.NewLine}", privateErrors)}",
			ResolvingModuleType.Npm,
			createPackageLockFileFormat,
			processOutput.Error,
			processOutput.Output
		);
	}

	/// <summary>
	/// Exit code 1 is accepted and its output is still parsed as the tree; other nonzero codes
	/// throw.
	/// </summary>
	private async Task<NpmListResult> GetDependencies(string npmPath, string dirPath, string commandToExecute)
	{
		var output = await ExecuteNpmCommand(npmPath, dirPath, commandToExecute);
		if (output.ExitCode != 0 &&
		    output.ExitCode != 1)
		{
			throw new BuildDependenciesHierarchyException(
				"Failed to generate npm dependency tree",
				ResolvingModuleType.Npm,
				commandToExecute,
				output.Error,
				output.Output
			);
		}

		var listResult = _jsonParser.ParseString<NpmListResult>(output.Output);

		return listResult;
	}

	/// <summary>
	/// With config "/x/.npmrc" and no extra arguments, this runs "&lt;npmPath&gt; install
	/// --package-lock-only --userconfig /x/.npmrc " with a trailing space from the null argument
	/// text.
	/// </summary>
	private async Task GeneratePackageLockFile(
		string npmPath,
		string dirPath,
		string createPackageLockFileFormat,
		string configFilePath = null
	)
	{
		string configFileFlag = GenerateConfigurationFileFlag(configFilePath);
		var generateProjectFileCommand = string.Format(createPackageLockFileFormat, configFileFlag);
		_scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out string installArgs);
		string installCommand = $"{generateProjectFileCommand} {installArgs}";
		CommandResult output = await ExecuteNpmCommand(npmPath, dirPath, installCommand);
		// Any nonzero exit is classified by ParseCreatePackageLockFileError before it is thrown.
		if (output.ExitCode != 0)
		{
			throw ParseCreatePackageLockFileError(output, createPackageLockFileFormat);
		}
	}

	/// <summary>
	/// As with the tree listing, exit code 1 is tolerated; other failures throw with the full
	/// command, including npmPath.
	/// </summary>
	private async Task RunInstallCommand(
		string npmPath,
		string dirPath,
		string installDependenciesCommandFormat,
		string configFilePath = null
	)
	{
		Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
		var npmInstallCommand = GenerateNpmInstallCommand(installDependenciesCommandFormat, configFilePath);
		_scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out string installArgs);
		string installCommand = $"{npmInstallCommand} {installArgs}";
		var output = await ExecuteNpmCommand(npmPath, dirPath, installCommand);
		if (output.ExitCode != 0 &&
		    output.ExitCode != 1)
		{
			throw new InstallDependenciesFailureException(
				"Could not install dependencies in NpmService",
				ResolvingModuleType.Npm,
				$"{npmPath} {installCommand}",
				output.Error,
				output.Output
			);
		}
	}
}
