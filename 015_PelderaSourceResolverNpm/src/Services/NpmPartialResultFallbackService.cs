/*
 * Offers npm operations that run through a node script instead of the npm binary, for the
 * partial-results path. Each call hands "node <script>" to the npm command executor as the
 * executable. Lock files skip the registry only when partial results are requested and the
 * registry cannot be reached, and installing is not supported.
 */
using System;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Npm.Services;

public sealed class NpmPartialResultFallbackService : INpmService
{
	/// <summary>
	/// Used only off Windows and only when this file exists.
	/// </summary>
	private const string NpmForkPartialResultsFallBackPath = "/bin/cx-npm-cli";
	private readonly string _scriptPath;

	private readonly INpmCommandExecutor _npmCommandExecutor;
	private readonly IFileSystem _fileSystem;
	private readonly IScanArguments _scanArguments;

	/// <summary>
	/// Passed wherever the executor expects an npm executable, so every npm command becomes "node
	/// &lt;script&gt; ...".
	/// </summary>
	private string NpmPath => $"node {_scriptPath}";

	public NpmPartialResultFallbackService(
		INpmCommandExecutor npmCommandExecutor,
		IScanArgumentsProvider scanArgumentsProvider,
		IFileSystem fileSystem,
		IOperatingSystemProvider operatingSystemProvider
	)
	{
		_scanArguments = scanArgumentsProvider.GetScanArguments();
		var defaultPath = operatingSystemProvider.IsWindows() || !fileSystem.FileExists(NpmForkPartialResultsFallBackPath) ? null : NpmForkPartialResultsFallBackPath;
		// A non-blank script path from the scan arguments wins; otherwise the default path is
		// used, or an empty string when there is none.
		_scriptPath = _scanArguments.NpmPartialResultsFallbackScriptPath.IsNullOrWhitespace() ? defaultPath.IsNullOrWhitespace() ? string.Empty : defaultPath : _scanArguments.NpmPartialResultsFallbackScriptPath;
		_npmCommandExecutor = npmCommandExecutor;
		_fileSystem = fileSystem;
	}

	/// <summary>
	/// Checks run in order and stop at the first failure: the script file exists, node runs, then
	/// "node &lt;script&gt; --version" succeeds.
	/// </summary>
	public async Task<bool> IsInstalled()
	{
		var isInstalled = _fileSystem.FileExists(_scriptPath);

		if (isInstalled)
		{
			isInstalled = await _npmCommandExecutor.IsNodeInstalled();
		}

		if (isInstalled)
		{
			isInstalled = await _npmCommandExecutor.IsNpmInstalled(NpmPath);
		}

		return isInstalled;
	}

	public Task<bool> GetPackageLockConfigValue(string dirPath) =>
		_npmCommandExecutor.GetPackageLockConfigValue(NpmPath, dirPath);

	/// <summary>
	/// When partial results are off, or the registry answers 200, the normal lock command runs
	/// against the registry.
	/// </summary>
	public async Task GeneratePackageLockFile(string dirPath, string configFilePath = null)
	{
		if (_scanArguments.ShouldResolvePartialResults)
		{
			if (await _npmCommandExecutor.IsRegistryUnreachable(dirPath))
			{
				await _npmCommandExecutor.GeneratePackageLockFileWithoutRegistry(NpmPath, dirPath, configFilePath);
				return;
			}
		}

		await _npmCommandExecutor.GeneratePackageLockFile(NpmPath, dirPath, configFilePath);
	}

	public Task<NpmListResult> GenerateDependencyTree(string dirPath) =>
		_npmCommandExecutor.GenerateDependencyTree(NpmPath, dirPath);

	/// <summary>
	/// Calling this always throws.
	/// </summary>
	public Task RunInstallCommand(string dirPath, string configFilePath = null) => throw new NotImplementedException(
		"NpmPartialResultFallbackService should not install dependencies"
	);
}
