/*
 * Resolves the dependencies of one Ivy manifest by having Ivy write XML reports and parsing them,
 * recording progress and results in the shared dependency resolution service. Both public entry
 * points wrap the same Resolve call in a logging span and a timing collector. Resolve resets the
 * service, skips build.xml, checks the options and whether Ivy is available, then generates and
 * parses the reports. When the report directory or report target scan argument is blank, a report
 * target is injected into the build file and the original content is written back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Ivy.CommandExecutor;
using Peldera.SourceResolver.Ivy.Parser;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy;

public sealed class IvyDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IIvyReportFileParser _ivyReportFileParser;
    private readonly IExtendedLogger _logger;
    private readonly IIvyCommandExecutor _ivyCommandExecutor;
    private readonly IIvyFileUtils _ivyFileUtils;
    private readonly IScanArguments _scanArguments;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public IvyDependencyResolver(
        IDependencyResolutionService dependencyResolutionService,
        IIvyReportFileParser ivyReportFileParser,
        IExtendedLogger logger,
        IIvyCommandExecutor ivyCommandExecutor,
        IIvyFileUtils ivyFileUtils,
        IScanArgumentsProvider scanArgumentsProvider,
        IExecutionTimeCollector executionTimeCollector)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _ivyReportFileParser = ivyReportFileParser;
        _logger = logger;
        _ivyCommandExecutor = ivyCommandExecutor;
        _ivyFileUtils = ivyFileUtils;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", async () =>
        {
            return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(async () =>
            {
                return await Resolve(baseDirectory, relativeFilePath, resolveOptions);
            },
                "DependencyResolver",
                relativeFilePath,
                ResolvingModuleType.Ivy.ToString(),
                false
            );
        }, "IvyDependencyResolver: old tree");
    }

    /// <summary>
    /// Runs the same resolution as ResolveDependencies with only a different span label; the
    /// returned tree shape is chosen by ShouldUseNewTreeStructure in EndDependencyResolution, not
    /// by which entry point was called.
    /// </summary>
    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", async () =>
        {
            return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(async () =>
                {
                    return await Resolve(baseDirectory, relativeFilePath, resolveOptions);
                },
                "DependencyResolver",
                relativeFilePath,
                ResolvingModuleType.Ivy.ToString(),
                false
            );
        }, "IvyDependencyResolver: new tree");
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        // The service is reset first so state left by the previous manifest does not leak into
        // this file's result; the setters that follow tag the run with this file and the Ivy
        // module type.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Ivy);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Started);

        // The analyzer registers build.xml files with plain ResolveOptions, which would fail the
        // IvyResolveOptions check below, so they are marked as skipped before validation.
        if (ShouldIgnoreFile(relativeFilePath))
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.SkippedAsExpected);
            return EndDependencyResolution();
        }

        Ensure.That("resolveOptions is not IvyResolveOptions", resolveOptions is IvyResolveOptions);
        Ensure.That($"{resolveOptions.DependencyType} is not IVY", resolveOptions.DependencyType == DependencyType.Ivy);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        // When Ivy is not available the run ends without a Failed status, so the result reflects
        // the service state left after Started.
        if (!await _ivyCommandExecutor.IsIvyAvailable())
        {
            return EndDependencyResolution();
        }

        return await _logger.CaptureSpanAsync("ResolveDependencies", async () =>
        {
            return await ResolveDependencies(baseDirectory, relativeFilePath, resolveOptions);
        });
    }

    private static bool ShouldIgnoreFile(string fullFilePath)
    {
        return Path.GetFileName(fullFilePath).EqualsIgnoreCase("build.xml");
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        // Relies on the Ensure check in Resolve having rejected any other options type.
        var options = (IvyResolveOptions)resolveOptions;
        var ivyReportFilesDir = GetIvyReportFilesDirectory(baseDirectory, options);
        // The build file is read before anything changes so the finally block can write it back,
        // whether report generation succeeds or throws partway through.
        var buildFileOriginalContent = _ivyFileUtils.GetBuildFileOriginalContent(baseDirectory, options.BuildFileRelativePath);

        try
        {
            await GenerateReportFiles(baseDirectory, relativeFilePath, options.BuildFileRelativePath, ivyReportFilesDir);
            ParseReportFiles(ivyReportFilesDir);
        }
        catch (Exception exception)
        {
            _logger.Warning(exception.Message, exception);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            _dependencyResolutionService.SetMessage("IvyDependencyResolver failed - " + exception.Message);
        }
        finally
        {
            _ivyFileUtils.RestoreBuildFile(baseDirectory, options.BuildFileRelativePath, buildFileOriginalContent);
        }

        return EndDependencyResolution();
    }

    /// <summary>
    /// With either report scan argument blank, reports go to an 'ivyReports' folder. Otherwise the
    /// configured IvyReportFilesDir is used as-is when rooted, or placed under the base directory
    /// when relative. Example: base '/repo', ReportFilesDir 'mod' and blank arguments give
    /// '/repo/mod/ivyReports'.
    /// </summary>
    internal string GetIvyReportFilesDirectory(string baseDirectory, IvyResolveOptions options)
    {
        if (IvyFlagsFilled() is true)
        {
            return GetIvyReportFilesDirectory(baseDirectory, options, "ivyReports");
        }

        if (Path.IsPathRooted(_scanArguments.IvyReportFilesDir))
        {
            return _scanArguments.IvyReportFilesDir;
        }

        return GetIvyReportFilesDirectory(baseDirectory, options, _scanArguments.IvyReportFilesDir);
    }

    private static string GetIvyReportFilesDirectory(string baseDirectory, IvyResolveOptions options, string directory)
    {
        // An empty ReportFilesDir, as the analyzer produces for an ivy.xml in the base directory,
        // drops that segment: '/repo' plus 'ivyReports' gives '/repo/ivyReports'.
        if (!string.Empty.Equals(options.ReportFilesDir))
        {
            return Path.Combine(baseDirectory, options.ReportFilesDir, directory);
        }

        return Path.Combine(baseDirectory, directory);
    }

    private async Task GenerateReportFiles(string baseDirectory, string relativeFilePath, string buildFileRelativePath, string ivyReportFilesDir)
    {
        // With a blank report argument, a report target is injected into the build file and the
        // executor is called without a target name; otherwise the user's IvyReportTarget is run
        // against the unchanged build file.
        if (IvyFlagsFilled() is true)
        {
            _ivyFileUtils.PrepareBuildFile(baseDirectory, buildFileRelativePath, relativeFilePath);
            _ivyFileUtils.CreateIvyReportsDisposableFolder(ivyReportFilesDir);
            await _ivyCommandExecutor.GenerateReportFiles(baseDirectory, buildFileRelativePath);
            return;
        }

        _ivyFileUtils.CreateIvyReportsDisposableFolder(ivyReportFilesDir);
        await _ivyCommandExecutor.GenerateReportFiles(baseDirectory, buildFileRelativePath, _scanArguments.IvyReportTarget);
    }

    /// <summary>
    /// Returns true when IvyReportFilesDir or IvyReportTarget is null, empty or whitespace, or when
    /// there are no scan arguments. Only when both are set does the resolver use the user's own
    /// directory and target.
    /// </summary>
    private bool IvyFlagsFilled()
    {
        return string.IsNullOrWhiteSpace(_scanArguments?.IvyReportFilesDir) || string.IsNullOrWhiteSpace(_scanArguments?.IvyReportTarget);
    }

    private void ParseReportFiles(string ivyReportFilesDir)
    {
        // Ended is set only after parsing completes; a parser exception skips it, and the catch in
        // ResolveDependencies sets Failed instead.
        _ivyReportFileParser.ResolveReportFileNewTree(_dependencyResolutionService, ivyReportFilesDir);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Ended);
    }

    private IEnumerable<DependencyResolutionResult> EndDependencyResolution()
    {
        // Both excluded-dependency lists are passed as null, and ToArray materializes the sequence
        // before it is returned.
        return (_scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution(excludedProjectProdDependencies: null, excludedProjectDevDependencies: null)
                : _dependencyResolutionService.EndDependencyResolutionOldTree(excludedProjectProdDependencies: null, excludedProjectDevDependencies: null))
            .ToArray();
    }
}
