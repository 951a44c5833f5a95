/*
 * Runs an offline scan and writes its results to local files. ScanProject starts container image
 * resolution and source dependency resolution concurrently and waits for both. It then saves both
 * results as JSON, optionally runs a SAST scan and saves its text, and finally checks the source
 * result for failed manifests. The three save methods share one pattern: skip on a blank path,
 * create the missing parent folder, write, and turn permission errors into a
 * ScanExecutionException with InsufficientPermissions. SourceResolverResultValidator supplies the
 * extension that decides whether any package manager file failed to resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageResolver;
using ImageResolver.Domain;
using ImageResolver.Domain.FileExtractors.FilesExtractor;
using ImageResolver.Domain.Models;
using ImageResolver.Domain.ScaResolver;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using ScaResolver.ScanExecutor.Sast;
using ScaAppResult = ScaAppClient.ScaAppResult;
using ScanStatusCode = ScaAppClient.ScanStatusCode;

namespace ScaResolver.ScanExecutor
{
    public sealed class OfflineScanExecutor
    {
        private readonly ICustomConverter _customConverter;
        private readonly IExtendedLogger _logger;

        private readonly ISastService _sastService;
        private readonly ISourceResolver _sourceResolver;
        private readonly IImageSourceCodeResolver _imageSourceCodeResolver;
        private readonly IFilesExtractor _filesExtractor;

        public OfflineScanExecutor(ICustomConverter customConverter, ISourceResolver sourceResolver, ISastService sastService, IExtendedLogger logger, IImageSourceCodeResolver imageSourceCodeResolver, IFilesExtractor filesExtractor)
        {
            _logger = logger;
            _imageSourceCodeResolver = imageSourceCodeResolver;
            _filesExtractor = filesExtractor;

            _sastService = sastService;
            _sourceResolver = sourceResolver;
            _customConverter = customConverter;
        }

        /// <summary>
        /// Only scanArguments is null-checked here. The returned ScanId comes from the source
        /// resolver's metadata, and the status is Completed whenever no exception escapes.
        /// </summary>
        public async Task<ScaAppResult> ScanProject(
            string scanPath,
            string outputFilePath,
            bool breakOnManifestFailure,
            ScanArguments scanArguments,
            SastScanArguments sastScanArguments,
            IPrivateDependencyInfo privateDependencyInfo,
            string containerResultsPath,
            bool enableContainerScan,
            IEnumerable<string> containerImages
        )
        {
            Ensure.NotNull(nameof(scanArguments), scanArguments);

            var taskList = new List<Task>();
            // Both tasks are created before awaiting, so they run side by side. Task.WhenAll
            // rethrows a failure from either one before any file is written.
            var imageResolverTask = GetContainerResolutionResult(scanPath, scanArguments, enableContainerScan, containerResultsPath, containerImages);
            taskList.Add(imageResolverTask);
            var sourceResolverTask = _sourceResolver.ScanProjectAsync(scanPath, scanArguments.InternalExecutionId, scanArguments, [], privateDependencyInfo);
            taskList.Add(sourceResolverTask);
            await Task.WhenAll(taskList);

            // Results are saved before validation, so the output files exist even when a manifest
            // failure then aborts the scan.
            await SaveEvidenceResults(sourceResolverTask.Result, outputFilePath);
            await SaveContainerResults(imageResolverTask.Result, containerResultsPath);
            // The SAST scan runs only when a result path is given. SastService returns an empty
            // string instead of throwing when the scan is skipped or fails.
            if (!sastScanArguments.SastResultPath.IsNullOrEmpty())
            {
                var sastResult = await _sastService.ScanSastScanAsync(sastScanArguments, scanPath);
                SaveSastResults(sastResult, sastScanArguments.SastResultPath);
            }

            ValidateSourceResolverResult(sourceResolverTask.Result, breakOnManifestFailure);

            return new ScaAppResult { ScanId = sourceResolverTask.Result.ScanMetadata.ScanArguments.ScanId, ScanStatusCode = ScanStatusCode.Completed };
        }

        /// <summary>
        /// Returns an empty ContainerResolution when scanning is disabled or no output path is set.
        /// Returns null, after logging the error, when the image resolver reports failure.
        /// Dockerfiles and their env files are collected from the whole tree, while compose and
        /// Helm files honour the exclude patterns.
        /// </summary>
        private async Task<ContainerResolution> GetContainerResolutionResult(string scanPath, IScanArguments scanArguments, bool isContainerScanningEnabled, string containerResultsPath, IEnumerable<string> containerImages)
        {
            if (!isContainerScanningEnabled || containerResultsPath.IsNullOrEmpty())
                return new ContainerResolution();

            var dockerfilePaths = _filesExtractor.ExtractDockerfilesPaths(scanPath);
            var dockerfileEnvPaths = _filesExtractor.ExtractDockerfilesEnvPaths(scanPath);
            var dockerComposePaths = _filesExtractor.ExtractDockerComposeFilesPaths(scanPath, scanArguments.ExcludePatterns.Patterns);
            var helmFilePaths = _filesExtractor.ExtractHelmTemplateFilePaths(scanPath, scanArguments.ExcludePatterns.Patterns);

            // Images passed in explicitly travel alongside the discovered file paths in one
            // request.
            var resolveRequest = new SourceCodeScanModel()
            {
                ScanId = scanArguments.ScanId,
                TenantId = scanArguments.TenantId,
                ProjectFolderPath = scanPath,
                InputFilesToScan = new InputFilesToScan
                {
                    AnalyzedDockerfiles = dockerfilePaths,
                    AnalyzedSettingsFiles = dockerfileEnvPaths,
                    AnalyzeDockerComposeFiles = dockerComposePaths,
                    AnalyzeHelmFiles = helmFilePaths
                },
                Images = containerImages
            };
            var imageResolverResult = await _imageSourceCodeResolver.ExtractImagesAndResolvePackages(resolveRequest);
            if (imageResolverResult.IsValid)
            {
                // The counts use null-conditional access, so a valid result without image or
                // package lists still logs.
                _logger.Info("Containers Resolution finished successfully", new { ImagesCount = imageResolverResult.Result?.ContainerImages?.Count, PackagesCount = imageResolverResult.Result?.ContainerPackages?.Count });
                return imageResolverResult.Result;
            }

            _logger.Error(imageResolverResult.Error, imageResolverResult.Exception);
            return null;
        }

        /// <summary>
        /// Missing parent directories are created first. Only UnauthorizedAccessException is
        /// translated; other I/O errors propagate unchanged.
        /// </summary>
        private async Task SaveEvidenceResults(SourceResolverResult sourceResolverResult, string saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
                return;

            try
            {
                var directoryPath = Path.GetDirectoryName(saveEvidencePath);
                if (directoryPath != null && !Directory.Exists(directoryPath))
                    Directory.CreateDirectory(directoryPath);

                await _customConverter.SerializeToJsonFile(sourceResolverResult, saveEvidencePath);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException($"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}", ErrorCodes.InsufficientPermissions, ex);
            }
        }

        /// <summary>
        /// Unlike the JSON savers, this writes the raw SAST text synchronously and replaces any
        /// existing file.
        /// </summary>
        private static void SaveSastResults(string sastResult, string sastResultsFilePath)
        {
            if (sastResultsFilePath.IsNullOrWhitespace())
                return;

            try
            {
                var directoryPath = Path.GetDirectoryName(sastResultsFilePath);
                if (directoryPath != null && !Directory.Exists(directoryPath))
                    Directory.CreateDirectory(directoryPath);

                File.WriteAllText(sastResultsFilePath, sastResult);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException($"Cannot save sast results, not enough permissions for the path: {sastResultsFilePath}", ErrorCodes.InsufficientPermissions, ex);
            }
        }

        /// <summary>
        /// Receives null when container resolution failed, and an empty resolution when scanning
        /// was disabled but a path was set. Either one is passed to the serializer as is.
        /// </summary>
        private async Task SaveContainerResults(ContainerResolution containerResolution, string saveContainersPath)
        {
            if (saveContainersPath.IsNullOrWhitespace())
                return;

            try
            {
                var directoryPath = Path.GetDirectoryName(saveContainersPath);
                if (directoryPath != null && !Directory.Exists(directoryPath))
                    Directory.CreateDirectory(directoryPath);

                await _customConverter.SerializeToJsonFile(containerResolution, saveContainersPath);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException($"Cannot save containers report, not enough permissions for the path: {saveContainersPath}", ErrorCodes.InsufficientPermissions, ex);
            }
        }

        /// <summary>
        /// The incompleteness check runs first, so failing manifests are logged as warnings even
        /// when breakOnManifestFailure is false. It throws PackageManagerError only when the flag
        /// is set.
        /// </summary>
        private void ValidateSourceResolverResult(SourceResolverResult sourceResolverResult, bool breakOnManifestFailure)
        {
            if (sourceResolverResult.SourceResolverResultIsIncomplete(_logger) && breakOnManifestFailure)
                throw new ScanExecutionException("Failed to resolve dependencies for some package manager.", ErrorCodes.PackageManagerError);
        }
    }

    public static class SourceResolverResultValidator
    {
        /// <summary>
        /// Collects each manifest whose status counts as invalid, logging a warning for each one.
        /// Returns true if at least one was found.
        /// </summary>
        public static bool SourceResolverResultIsIncomplete(this SourceResolverResult result, IExtendedLogger logger)
        {
            List<string> invalidResolverStatusManifestFiles = [];
            foreach (var dependencyResolutionResult in result.DependencyResolutionResults)
            {
                if (InvalidResolverStatus(dependencyResolutionResult.DependencyResolverStatus))
                {
                    logger.Warning($"The {dependencyResolutionResult.PackageManagerFile} file has a resolution error [{dependencyResolutionResult.DependencyResolverStatus}]");
                    invalidResolverStatusManifestFiles.Add(dependencyResolutionResult.PackageManagerFile);
                }
            }
            return !invalidResolverStatusManifestFiles.IsNullOrEmpty();
        }

        /// <summary>
        /// Successful, partially resolved, timed-out and input-error statuses are all tolerated;
        /// any other enum value counts as a failure.
        /// </summary>
        private static bool InvalidResolverStatus(DependencyResolverStatus dependencyResolverStatus)
        {
            return dependencyResolverStatus switch
            {
                DependencyResolverStatus.CompletedSuccessfully => false,
                DependencyResolverStatus.PartiallyResolved => false,
                DependencyResolverStatus.AbortedDueTimeout => false,
                DependencyResolverStatus.InputError => false,
                _ => true,
            };
        }
    }
}
