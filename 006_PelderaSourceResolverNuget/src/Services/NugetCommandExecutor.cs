/*
 * Builds and runs the restore command lines used to resolve NuGet dependencies, either through
 * dotnet restore or through the NuGet CLI, and probes whether those tools can run. Scan arguments
 * are read once at construction and supply an optional NuGet CLI path, extra per-scan arguments
 * and proxies. Command strings are assembled here and executed through the shared command
 * executor, with proxy environment variables attached only when proxies are configured.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.Nuget.Services
{
	public sealed class NugetCommandExecutor : INugetCommandExecutor
	{
		private readonly ICommandExecutor _commandExecutor;
		private readonly IOperatingSystemProvider _operatingSystemProvider;
		private readonly IScanArguments _scanArguments;
		/// <summary>
		/// Caches the result of the first NuGet CLI probe; null means the probe has not run yet.
		/// </summary>
		private bool? _isNugetPresent;

		private const string NugetCheckCommand = "nuget";

		private const string NugetRestoreCommandFormat = "{0} restore";

		public NugetCommandExecutor(ICommandExecutor commandCommandExecutor, IOperatingSystemProvider operatingSystemProvider, IScanArgumentsProvider scanArgumentsProvider)
		{
			_commandExecutor = commandCommandExecutor;
			_operatingSystemProvider = operatingSystemProvider;
			_scanArguments = scanArgumentsProvider.GetScanArguments();
		}

		public async Task<bool> IsNuGetAvailable(string workingDirectory)
		{
			var nugetExe = GetNugetExecutable();
			// Running the executable with no arguments is the probe, and a null result or a
			// non-zero exit counts as unavailable.
			var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, nugetExe));
			return result != null && result.ExitCode == 0;
		}

		public async Task<CommandResult> RunFallbackInstallCommand(string workingDirectory, string installCommand)
		{
			return await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
		}

		public async Task<CommandResult> InstallCommand(string workingDirectory, string installCommand, IDictionary<string, string> environmentVariables)
		{
			// Without configured proxies, the environment variables are not passed at all.
			if (_scanArguments.Proxies.IsNullOrEmpty())
			{
				return await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
			}
			return await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand, environmentVariables));
		}

		private string GetNugetExecutable()
		{
			// A configured CLI path takes precedence over the bare "nuget" command, which relies
			// on the process search path.
			if (!string.IsNullOrWhiteSpace(this._scanArguments.NugetCliPath))
			{
				return PathUtil.SanitizeFilePath(_operatingSystemProvider, this._scanArguments.NugetCliPath);
			}
			return NugetCheckCommand;
		}

		private string GenerateNugetRestoreCommand(string fullFilePath, string lockFilePath, string nugetConfigPath = null)
		{
			var command = new StringBuilder(string.Format(NugetRestoreCommandFormat, GetNugetExecutable()));

			if (!string.IsNullOrEmpty(nugetConfigPath))
			{
				command.Append($" -ConfigFile {PathUtil.SanitizeFilePath(_operatingSystemProvider, nugetConfigPath)}");
			}
			// Example result: "nuget restore -ConfigFile C -Force -NonInteractive
			// -ForceEnglishOutput -ForceEvaluate -UseLockFile -LockFilePath L P", with each path
			// passed through SanitizeFilePath.
			command.Append(" -Force -NonInteractive -ForceEnglishOutput -ForceEvaluate");
			command.Append($" -UseLockFile -LockFilePath {PathUtil.SanitizeFilePath(_operatingSystemProvider, lockFilePath)}");
			command.Append($" {PathUtil.SanitizeFilePath(_operatingSystemProvider, fullFilePath)}");
			return command.ToString();
		}

		public async Task<bool> CheckNugetCliExists(string workingDirectory)
		{
			if (this._isNugetPresent == null)
			{
				// Once set, the cached value is returned for any later working directory.
				this._isNugetPresent = await this.IsNuGetAvailable(workingDirectory).ConfigureAwait(false);
			}
			return this._isNugetPresent.Value;
		}

		public string GetNugetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath)
		{
			_scanArguments.AdditionalScanArguments.TryGetValue(Infrastructure.DependencyType.Nuget, out var additionalArguments);
			// When no extra arguments are configured, the value is null, the concatenation adds
			// nothing, and Trim removes the trailing space.
			return (this.GenerateNugetRestoreCommand(fullFilePath, lockFilePath, nugetConfigPath) + " " + additionalArguments).Trim();
		}

		public string GetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath)
		{
			_scanArguments.AdditionalScanArguments.TryGetValue(Infrastructure.DependencyType.Nuget, out var additionalArguments);
			return (GenerateDotnetRestoreCommand(fullFilePath, lockFilePath, nugetConfigPath) + " " + additionalArguments).Trim();
		}

		private string GenerateDotnetRestoreCommand(string fullFilePath, string lockFilePath, string nugetConfigPath = null)
		{
			var configFile = string.Empty;
			if (!string.IsNullOrEmpty(nugetConfigPath))
			{
				configFile = "--configfile " + PathUtil.SanitizeFilePath(_operatingSystemProvider, nugetConfigPath) + " ";
			}
			// Produces for example "dotnet restore --configfile C --ignore-failed-sources
			// --no-dependencies --force-evaluate --use-lock-file --lock-file-path L P", omitting
			// the config option when no path is given.
			configFile += "--ignore-failed-sources --no-dependencies --force-evaluate --use-lock-file --lock-file-path " + PathUtil.SanitizeFilePath(_operatingSystemProvider, lockFilePath) + " " + PathUtil.SanitizeFilePath(_operatingSystemProvider, fullFilePath);
			return string.Format("dotnet restore {0}", configFile);
		}

		public Task<bool> IsInstalled()
		{
			// Reports dotnet as installed when the executor judges "dotnet --version" successful;
			// no working directory is supplied.
			return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest("dotnet --version"));
		}

		public Task<bool> IsNugetInstalled()
		{
			return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(GetNugetExecutable()));
		}
	}
}
