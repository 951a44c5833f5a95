/*
 * Resolves the dependencies of an sbt build file by driving a shared dependency resolution service
 * through reset, configure, fill and end steps. Both public entry points wrap the same Resolve
 * call in a logging span, and Resolve checks the paths, opens a metadata scope and hands off to
 * TryResolveDependencies. That method confirms sbt is installed, asks the sbt service for text
 * trees, feeds each one to the text tree resolver and records a status. If sbt throws a package
 * manager error and partial results are allowed, placeholder modules are written, the run is
 * retried and every tree is marked partial.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.Sbt.Models;
using Peldera.SourceResolver.Sbt.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Sbt;

public sealed class SbtDependencyResolver : IDependencyResolver
{
	private readonly IDependencyResolutionService _dependencyResolutionService;
	private readonly IExtendedLogger _logger;
	private readonly ISbtFallbackService _sbtFallbackService;
	private readonly IScanArguments _scanArguments;
	private readonly ISbtService _sbtService;
	private readonly ISbtCommandExecutor _sbtCommandExecutor;

	public SbtDependencyResolver(ISbtService sbtService,
		ISbtCommandExecutor sbtCommandExecutor,
		ISbtFallbackService sbtFallbackService,
		IScanArgumentsProvider scanArgumentsProvider,
		IDependencyResolutionService dependencyResolutionService,
		IExtendedLogger logger)
	{
		_sbtService = sbtService;
		_sbtCommandExecutor = sbtCommandExecutor;
		_sbtFallbackService = sbtFallbackService;
		// Scan arguments are read once here, and the same object is used for the fallback flag and
		// the result shape.
		_scanArguments = scanArgumentsProvider.GetScanArguments();
		_dependencyResolutionService = dependencyResolutionService;
		_logger = logger;
	}

	public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
		string relativeFilePath,
		ResolveOptions resolveOptions,
		IScanMetadataCollectionScope scope)
	{
		return _logger.CaptureSpanAsync(nameof(ResolveDependencies),
			() => Resolve(baseDirectory, relativeFilePath, scope));
	}

	public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
		IScanMetadataCollectionScope scope,
		ResolveOptions resolveOptions,
		string baseDirectory,
		string relativeFilePath)
	{
		// Does the same work as ResolveDependencies; only the span name and parameter order
		// differ.
		return _logger.CaptureSpanAsync(nameof(ResolveDependenciesNewTree),
			() => Resolve(baseDirectory, relativeFilePath, scope));
	}

	private async Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory,
		string relativeFilePath,
		IScanMetadataCollectionScope scope)
	{
		Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
		Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

		// The scope is disposed only after the awaited resolution finishes, because the await
		// happens inside the using.
		using var _ = scope.StartNewScope(nameof(SbtDependencyResolver));

		var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
		return await TryResolveDependencies(relativeFilePath, fullFilePath);
	}

	private async Task<IEnumerable<DependencyResolutionResult>> TryResolveDependencies(string relativeFilePath,
		string fullFilePath)
	{
		// Reset has to come first so this run starts from a cleared service, and the setters after
		// it then describe only this build file.
		_dependencyResolutionService.ResetDependencyResolution();
		_dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
		_dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Sbt);
		_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Starting);

		// The install check and every sbt command run in the build file's folder:
		// "/repo/app/build.sbt" gives "/repo/app".
		var projectDir = new FileInfo(fullFilePath).DirectoryName;
		var isSbtInstalled = await _sbtCommandExecutor.IsInstalled(projectDir);

		// Without sbt nothing is attempted; the result reports an internal error with a message.
		if (!isSbtInstalled)
		{
			_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InternalError);
			_dependencyResolutionService.SetMessage("SbtDependencyResolver failed - sbt is not installed");
			return EndDependencyResolution();
		}

		try
		{
			var dependencyTreeResult = await GenerateDependencyTree(fullFilePath);
			var isAnyDependencyResolutionPartialResult = false;

			foreach (var dependencyTree in dependencyTreeResult)
			{
				TextTreeDependencyResolver<SbtTextTreeRow>.ResolveTreeDependencies(dependencyTree.Dependencies,
					_dependencyResolutionService);

				// The flags are ORed, so a single partial tree is enough to report
				// PartialTreeResult for the whole file.
				isAnyDependencyResolutionPartialResult =
					isAnyDependencyResolutionPartialResult || dependencyTree.IsPartialResult;
			}

			var dependencyResolverStatus = isAnyDependencyResolutionPartialResult
				? DependencyResolverStatus.PartialTreeResult
				: DependencyResolverStatus.Success;

			_dependencyResolutionService.SetDependencyResolverStatus(dependencyResolverStatus);
		}
		catch (PackageManagerException e)
		{
			e.Log(_logger);
			// A package manager exception carries its own status, which is used in place of
			// InternalError.
			_dependencyResolutionService.SetDependencyResolverStatus(e.Status);
			_dependencyResolutionService.SetMessage($"Package manager error in SbtDependencyResolver - {e.Message}");
		}
		catch (Exception e)
		{
			_logger.Error("SbtDependencyResolver failed.", e);
			_dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InternalError);
			_dependencyResolutionService.SetMessage($"SbtDependencyResolver failed - {e.Message}");
		}

		// This is reached after success and after either catch, so failures still return whatever
		// the service holds.
		return EndDependencyResolution();
	}

	private async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> GenerateDependencyTree(
		string fullFilePath)
	{
		try
		{
			return await _sbtService.ResolveDependencies(fullFilePath);
		}
		catch (PackageManagerException e) when (_scanArguments.ShouldResolvePartialResults)
		{
			_logger.Info(
				"SbtDependencyResolver could not resolve in standard way, working with fallback logic", e);

			// The failed run's output names the modules sbt could not fetch, and the fallback
			// needs those names.
			var treeDependency = await TryToFallback(fullFilePath, e.Output);
			foreach (var result in treeDependency)
			{
				// These trees were built against placeholder modules, so they are flagged as
				// partial.
				result.IsPartialResult = true;
			}

			return treeDependency;
		}
	}

	private async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> TryToFallback(string fullFilePath,
		string output)
	{
		// The placeholders are written before the retry, and the finally block removes them
		// whether the retry succeeds or throws.
		var depFolders = _sbtFallbackService.GenerateFallbackFiles(output);
		try
		{
			return await _sbtService.ResolveDependencies(fullFilePath);
		}
		catch (Exception e)
		{
			_logger.Error(e.Message, e);
			// The rethrow leaves the catch in GenerateDependencyTree and is handled by
			// TryResolveDependencies.
			throw;
		}
		finally
		{
			_sbtFallbackService.RemoveFallbackFiles(depFolders);
		}
	}

	private IEnumerable<DependencyResolutionResult> EndDependencyResolution()
	{
		// The scan flag decides whether the service returns the new or the old tree shape, and
		// ToArray materialises that result.
		var dependenciesResult = _scanArguments.ShouldUseNewTreeStructure
			? _dependencyResolutionService.EndDependencyResolution()
			: _dependencyResolutionService.EndDependencyResolutionOldTree();
		return dependenciesResult.ToArray();
	}
}
