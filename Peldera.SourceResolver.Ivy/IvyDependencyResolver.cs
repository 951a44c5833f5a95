/*
 * Resolves the dependencies of one Ivy manifest by running the Ivy command executor to produce
 * report files and passing them to the report parser. ResolveDependencies times Resolve, which
 * resets the shared resolution service, sets the status to Fail up front, skips build.xml entries,
 * checks the options and checks that Ivy is available. GenerateDependencies then prepares the
 * report folder, takes a copy of build.xml, either injects a report target or runs the configured
 * one, and parses the reports. build.xml is restored in a finally block, and each normal return
 * ends with EndDependencyResolution, which yields the results the service collected.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Ivy.CommandExecutor;
using Peldera.SourceResolver.Ivy.Parser;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using static Peldera.Infra.Ensure;
using static Peldera.Infra.StringExtensions;
using static Peldera.SourceResolver.Ivy.Constants;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Stateful collector for a single resolution: it is reset at the start, filled by the
        /// report parser, given a status and message along the way, and drained by
        /// EndDependencyResolution.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IIvyReportFileParser _ivyReportFileParser;
        private readonly IExtendedLogger _logger;
        private readonly IIvyCommandExecutor _ivyCommandExecutor;
        private readonly IIvyFileUtils _ivyFileUtils;
        /// <summary>
        /// Read once at construction; IvyFlagsMissing uses it to choose between injecting a report
        /// target and using a report directory and target supplied by the user.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IFileSystem _fileSystem;

        public IvyDependencyResolver(IDependencyResolutionService dependencyResolutionService,
            IIvyReportFileParser ivyReportFileParser,
            IExtendedLogger logger,
            IIvyCommandExecutor ivyCommandExecutor,
            IIvyFileUtils ivyFileUtils,
            IScanArgumentsProvider scanArgumentsProvider,
            IExecutionTimeCollector executionTimeCollector,
            IFileSystem fileSystem)
        {
            _dependencyResolutionService = dependencyResolutionService;
            _ivyReportFileParser = ivyReportFileParser;
            _logger = logger;
            _ivyCommandExecutor = ivyCommandExecutor;
            _ivyFileUtils = ivyFileUtils;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _executionTimeCollector = executionTimeCollector;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Entry point: wraps Resolve so that its duration is recorded under the DependencyResolver
        /// metric for this manifest and the Ivy flow.
        /// </summary>
        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
            ResolveOptions resolveOptions) =>
            _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() => Resolve(baseDirectory, relativeFilePath, resolveOptions),
                metricName: "DependencyResolver", manifestFile: relativeFilePath, "Ivy");

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory, string relativeFilePath,
            ResolveOptions resolveOptions)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.IVY);
            // Status starts as Fail so that a return with no later status change, such as when Ivy
            // is unavailable, reports a failure.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Fail);

            // Files named build.xml match the supported patterns but are not resolved on their
            // own; they end with status Skipped and no dependencies.
            if (ShouldIgnoreFile(relativeFilePath))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Skipped);
                return _dependencyResolutionService.EndDependencyResolution().ToArray();
            }

            // These checks run only for files that were not skipped, so a build.xml entry never
            // reaches them.
            That($"{nameof(resolveOptions)} is not {nameof(IvyResolveOptions)}",
                resolveOptions is IvyResolveOptions);
            That($"{resolveOptions.DependencyType} is not {DependencyType.Ivy}",
                resolveOptions.DependencyType == DependencyType.Ivy);
            NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            // When Ivy is unavailable the status stays Fail and no build file is touched.
            if (!await _ivyCommandExecutor.IsIvyAvailable())
                return _dependencyResolutionService.EndDependencyResolution().ToArray(); //Ivy does not exist on the system
            return await GenerateDependencies(
                    baseDirectory, relativeFilePath, (IvyResolveOptions)resolveOptions)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Compares only the file name, so a build.xml in any subdirectory is ignored too.
        /// </summary>
        private bool ShouldIgnoreFile(string fullFilePath) =>
            _fileSystem.Path.GetFileName(fullFilePath)
                .EqualsIgnoreCase(BuildFileName);

        private async Task<IEnumerable<DependencyResolutionResult>> GenerateDependencies(
            string baseDirectory,
            string relativeFilePath,
            IvyResolveOptions options)
        {
            var ivyReportFilesDir = GetIvyReportFilesDirectory(baseDirectory, options);

            // The folder is created only if it does not exist yet; the using declaration disposes
            // it when the method returns, after RestoreBuildFile has run.
            using var ivyReportsFolder = _ivyFileUtils.CreateIvyReportsDisposableFolder(ivyReportFilesDir);
            // The copy is taken before any edit so the finally block can write build.xml back even
            // if preparing the file or running Ivy fails.
            var buildFileOriginalContent = await _ivyFileUtils
                .GetBuildFileOriginalContent(baseDirectory, options.BuildFileRelativePath)
                .ConfigureAwait(false);

            try
            {
                await GenerateReportFiles(baseDirectory, relativeFilePath, options.BuildFileRelativePath, ivyReportFilesDir)
                    .ConfigureAwait(false);

                ParseReportFiles(ivyReportFilesDir);
            }
            catch (Exception e)
            {
                // Failures during generation or parsing are logged and recorded as CommandFailed
                // with their message instead of being thrown, so the caller still receives the
                // collected results.
                _logger.Warning(e.Message, e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.CommandFailed);
                _dependencyResolutionService.SetMessage("IvyDependencyResolver failed - " + e.Message);
            }
            finally
            {
                // Runs on success and on failure alike, so the injected report target does not
                // stay in build.xml.
                await _ivyFileUtils.RestoreBuildFile(
                    baseDirectory, options.BuildFileRelativePath, buildFileOriginalContent).ConfigureAwait(false);
            }


            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }

        /// <summary>
        /// Without both scan flags the folder is ivyReports under the base directory, or under
        /// options.ReportFilesDir within it. With both flags, a rooted IvyReportFilesDir is used as
        /// it is and a relative one is combined in the same way. For example, with base /src and
        /// ReportFilesDir "mod": no flags gives /src/mod/ivyReports, the flag "out" gives
        /// /src/mod/out, and "/tmp/out" gives /tmp/out.
        /// </summary>
        internal string GetIvyReportFilesDirectory(string baseDirectory, IvyResolveOptions options)
        {
            if (IvyFlagsMissing())
            {
                return GetIvyReportFilesDirectory(baseDirectory, options, IvyReportFilesDir);
            }

            if (_fileSystem.Path.IsPathRooted(_scanArguments.IvyReportFilesDir))
            {
                return _scanArguments.IvyReportFilesDir;
            }
            else
            {
                return GetIvyReportFilesDirectory(baseDirectory, options, _scanArguments.IvyReportFilesDir);
            }
        }

        /// <summary>
        /// Only an exact empty ReportFilesDir leaves out the middle path segment; any other value,
        /// whitespace included, is combined as a path part.
        /// </summary>
        private string GetIvyReportFilesDirectory(string baseDirectory, IvyResolveOptions options, string directory) =>
            string.Empty.Equals(options.ReportFilesDir)
                ? _fileSystem.Path.Combine(baseDirectory, directory)
                : _fileSystem.Path.Combine(baseDirectory, options.ReportFilesDir, directory);

        /// <summary>
        /// The default path edits build.xml to add the report target and then runs Ivy without
        /// naming a target. When both flags are set, build.xml is left unchanged and the user's
        /// target runs, so that target has to write its reports into the directory from
        /// GetIvyReportFilesDirectory for the parser to find them.
        /// </summary>
        private async Task GenerateReportFiles(string baseDirectory, string relativeFilePath, string buildFileRelativePath,
            string ivyReportFilesDir)
        {
            if (IvyFlagsMissing())
            {
                await _ivyFileUtils.PrepareBuildFile(baseDirectory, buildFileRelativePath, relativeFilePath)
                    .ConfigureAwait(false);

                await _ivyCommandExecutor.GenerateReportFiles(baseDirectory, buildFileRelativePath)
                    .ConfigureAwait(false);
            }
            else
            {
                await _ivyCommandExecutor.GenerateReportFiles(baseDirectory, buildFileRelativePath, _scanArguments.IvyReportTarget)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// True when either scan argument is null or whitespace, so a target without a directory,
        /// or a directory without a target, falls back to the injected target; the null-conditional
        /// also covers null scan arguments.
        /// </summary>
        private bool IvyFlagsMissing() =>
            string.IsNullOrWhiteSpace(_scanArguments?.IvyReportFilesDir) ||
            string.IsNullOrWhiteSpace(_scanArguments?.IvyReportTarget);

        /// <summary>
        /// Success is set only after the parser returns; if the parser throws, the catch in
        /// GenerateDependencies records CommandFailed instead.
        /// </summary>
        private void ParseReportFiles(string ivyReportFilesDir)
        {
            _ivyReportFileParser.ResolveReportFile(_dependencyResolutionService, ivyReportFilesDir);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        }
    }
}
