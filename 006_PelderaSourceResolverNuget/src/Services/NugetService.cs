/*
 * Resolves a project's NuGet dependencies by running a restore that writes a lock file to a
 * temporary path, then deserializing that file into a ProjectLockFile. ResolveDependencies first
 * tries dotnet restore and falls back to the NuGet CLI when that fails or prints nothing. When
 * partial results are allowed, it retries dotnet restore with the project's nuget.config moved
 * aside. A missing or empty lock file or an unhandled failure becomes a typed exception, with
 * inaccessible package sources picked out of the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Services
{
	public sealed class NugetService : INugetService
	{
		private readonly IFileSystem _fileSystem;
		private readonly IUserContext _userContext;
		private readonly IScanArguments _scanArguments;
		/// <summary>
		/// Copied from the scan arguments at construction; it enables the partial-results retry and
		/// lets a non-zero final exit code through.
		/// </summary>
		private readonly bool _shouldResolvePartialResults;
		private readonly INugetCommandExecutor _nugetCommandExecutor;
		private readonly INugetProxyBuilder _proxyBuilder;
		private readonly IExtendedLogger _logger;

		/// <summary>
		/// Captures the source name from messages like "Unable to load the service index for source
		/// X. [", giving one match per failing feed.
		/// </summary>
		private const string PrivateArtifactoryErrorRegex = @"Unable to load the service index for source (.*?)\. \[";
		/// <summary>
		/// Either of these phrases in the output means the project has nothing to restore, which is
		/// returned as no result rather than as an error.
		/// </summary>
		private const string NoPackagesRestoreOutput = "Nothing to do. None of the projects specified contain packages to restore.";
		private const string NoPackagesNugetRestoreOutput = "Nothing to do. This project does not specify any packages for NuGet to restore.";

		public NugetService(INugetCommandExecutor nugetNugetCommandExecutor, IUserContextProvider userContextProvider, IScanArgumentsProvider scanArgumentsProvider, IFileSystem fileSystem, INugetProxyBuilder proxyBuilder, IExtendedLogger logger)
		{
			_fileSystem = fileSystem;
			_userContext = userContextProvider.GetUserContext();
			_scanArguments = scanArgumentsProvider.GetScanArguments();
			_nugetCommandExecutor = nugetNugetCommandExecutor;
			_shouldResolvePartialResults = _scanArguments.ShouldResolvePartialResults;
			_proxyBuilder = proxyBuilder;
			_logger = logger;
		}

		public async Task<Maybe<ProjectLockFile>> ResolveDependencies(string fullFilePath, IScanMetadataCollectionScope scope, string nugetConfigPath = null)
		{
			scope.AddDiagnosticStringValue("nugetService", "NugetService");
			var nugetServiceScope = scope.StartNewScope("NugetService");

			try
			{
				var lockFilePath = ((IUserFileSystem) _userContext).GetTempFilePath();

				try
				{
					var workingDirectory = Path.GetDirectoryName(fullFilePath);
					// Proxy variables are built on every call but only reach the process when
					// proxies are configured.
					var environmentVariables = this._proxyBuilder.GetProxy(this._scanArguments.Proxies) as Dictionary<string, string>;
					var installCommand = _nugetCommandExecutor.GetInstallCommand(fullFilePath, lockFilePath, nugetConfigPath);

					var commandOutput = await ExecuteResolveCommand(workingDirectory, installCommand, environmentVariables);

					var dependencyResolverStatus = DependencyResolverStatus.Default;

					if (await this.ShouldResolveNuget(workingDirectory, commandOutput))
					{
						_logger.Info("Resolving with dotnet didn't succeed, trying through Nuget CLI");
						// The NuGet CLI attempt gets no config path, so its command has no
						// -ConfigFile option.
						installCommand = _nugetCommandExecutor.GetNugetInstallCommand(fullFilePath, lockFilePath, null);
						commandOutput = await ExecuteResolveCommand(workingDirectory, installCommand, environmentVariables);
					}
					// This check uses the latest exit code, so a successful CLI retry skips this
					// step. It also needs a config path, because that file is moved aside during
					// the retry.
					if (this.ShouldResolvePartialResults(nugetConfigPath, commandOutput.ExitCode))
					{
						_logger.Info("Working with partial results logic");
						dependencyResolverStatus = DependencyResolverStatus.PartialScanWithoutNugetOrgFeed;
						installCommand = _nugetCommandExecutor.GetInstallCommand(fullFilePath, lockFilePath, null);
						commandOutput = await this.RunFallbackCommand(workingDirectory, nugetConfigPath, installCommand);
					}
					var lockFileExists = LockFileExists(lockFilePath);
					var lockFileIsEmpty = lockFileExists && LockFileIsEmpty(lockFilePath);
					// With partial results enabled, a non-zero exit is accepted as long as a
					// non-empty lock file was written.
					if (!lockFileExists || lockFileIsEmpty || ErrorCodeAndShouldNotResolvePartialResults(commandOutput.ExitCode))
					{
						var noPackagesRestorePerformedGracefully = commandOutput.Output.Contains(NoPackagesRestoreOutput) || commandOutput.Output.Contains(NoPackagesNugetRestoreOutput);
						if (noPackagesRestorePerformedGracefully)
						{
							return Maybe<ProjectLockFile>.None;
						}
						// Only the empty-lock-file case gets a specific message here; otherwise
						// the parser picks one from the output.
						var generalErrorMessage = lockFileIsEmpty ? "Unable to resolve, no dependencies provided by nuget" : null;
						throw ParseDotnetRestoreCommandError(nugetServiceScope, commandOutput, installCommand, generalErrorMessage);
					}
					var maybeProjectLockFile = Maybe<ProjectLockFile>.Set(JsonConvert.DeserializeObject<ProjectLockFile>(await _fileSystem.ReadFileAsync(lockFilePath)));
					// The status stays Default unless the partial-results retry ran.
					maybeProjectLockFile.Value.DependencyResolverStatus = dependencyResolverStatus;
					return maybeProjectLockFile;
				}
				finally
				{
					// Runs on every exit from the restore block, including the early None return
					// and any thrown error.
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
			// The fallback triggers on a non-zero exit, or on a zero exit with no output at all,
			// and only if the NuGet CLI probe succeeds.
			var shouldResolveNuget = commandOutput.ExitCode != 0 || (commandOutput.Error.Length == 0 && commandOutput.Output.Length == 0 && commandOutput.ExitCode == 0);
			if (shouldResolveNuget)
			{
				shouldResolveNuget = await this._nugetCommandExecutor.CheckNugetCliExists(workingDirectory).ConfigureAwait(false);
			}
			return shouldResolveNuget;
		}

		private Task<CommandResult> ExecuteResolveCommand(string workingDirectory, string installCommand, IDictionary<string, string> environmentVariables)
		{
			return _nugetCommandExecutor.InstallCommand(workingDirectory, installCommand, environmentVariables);
		}

		private static Exception ParseDotnetRestoreCommandError(IScanMetadataCollectionScope scope, CommandResult processOutput, string restoreCommand, string message = null)
		{
			var matches = Regex.Matches(processOutput.Output, PrivateArtifactoryErrorRegex);
			if (message == null)
			{
				message = "Failed to create package lock file";
			}
			// Message precedence: a silent zero-exit run, or output mentioning required build
			// tools, overrides the caller's message; otherwise the caller's text or the default
			// stands.
			if (string.IsNullOrEmpty(processOutput.Error) && string.IsNullOrEmpty(processOutput.Output) && processOutput.ExitCode == 0)
			{
				message = "Empty packages.lock file";
			}
			else if (processOutput.Output.Contains("tools must be installed to build"))
			{
				message = "External build tools are required to resolve dependencies";
			}
			if (matches.Count == 0)
			{
				scope.AddDiagnosticStringValue("processOutput_Failure", "Install failure");
				return new InstallDependenciesFailureException(message, PackageManagersDomain.ResolvingModuleType.NuGet, restoreCommand, processOutput.Error, processOutput.Output);
			}
			// When there are matches, a PrivateArtifactoryInaccessibleException is returned whose
			// message lists each source on its own line, e.g. "Can't access artifactory: X.".
			var privateRepositoriesMessage = matches.Cast<Match>().Select(x => "Can't access artifactory: " + x.Groups[1].Value + ".");
			scope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");
			return new PrivateArtifactoryInaccessibleException($"{message} {Environment.NewLine} {string.Join(Environment.NewLine, privateRepositoriesMessage)}", PackageManagersDomain.ResolvingModuleType.NuGet, restoreCommand, processOutput.Error, processOutput.Output);
		}

		private async Task<CommandResult> RunFallbackCommand(string workingDirectory, string nugetConfigPath, string installCommand)
		{
			// The config file is renamed to "tmpFile" in its own directory while the command runs
			// and is moved back in finally, even if the command throws.
			var tmpFile = Path.Combine(Path.GetDirectoryName(nugetConfigPath) ?? string.Empty, "tmpFile");

			try
			{
				_fileSystem.MoveFile(nugetConfigPath, tmpFile);
				return await this._nugetCommandExecutor.RunFallbackInstallCommand(workingDirectory, installCommand);
			}
			finally
			{
				_fileSystem.MoveFile(tmpFile, nugetConfigPath);
			}
		}

		public async Task<bool> IsUnableToResolveThroughCli()
		{
			// True only when both the dotnet check and the NuGet CLI check fail; the second check
			// is skipped once dotnet succeeds.
			var isUnableToResolveThroughCli = !await _nugetCommandExecutor.IsInstalled();
			if (isUnableToResolveThroughCli)
			{
				isUnableToResolveThroughCli = !await _nugetCommandExecutor.IsNugetInstalled();
			}
			return isUnableToResolveThroughCli;
		}

		private bool LockFileExists(string lockFilePath)
		{
			return _fileSystem.FileExists(lockFilePath);
		}

		private bool LockFileIsEmpty(string lockFilePath)
		{
			return _fileSystem.FileSize(lockFilePath) == 0;
		}

		private bool ErrorCodeAndShouldNotResolvePartialResults(int exitCode)
		{
			return !this._shouldResolvePartialResults && exitCode != 0;
		}

		private bool ShouldResolvePartialResults(string nugetConfigPath, int exitCode)
		{
			return nugetConfigPath != null && this._shouldResolvePartialResults && exitCode != 0;
		}
	}
}
