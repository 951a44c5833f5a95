/*
 * Runs a dependency scan, along with SAST and container scans, and turns the results into an
 * analysis result. It can run fully local or send the results to the remote analysis service.
 * ScanProjectAsync starts dependency resolution, container resolution and, in cloud mode, the SAST
 * scan at the same time. It may write the dependency and container results to JSON files, then
 * validates them and sends everything to the client for risk analysis. UploadScanFromFileAsync
 * skips scanning and loads previously saved resolver, SAST and container results from files. Both
 * cloud paths authenticate first when credentials are given, and only add the report summary,
 * warnings, link and policy evaluation to a result whose status is Success.
 */
using System.ComponentModel.DataAnnotations;
using Peldera.Infra;
using ScaAppClient;
using ScaAppClient.Dtos;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaResolver.ScanExecutor.Sast;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using ImageResolver;
using ImageResolver.Domain;
using ImageResolver.Domain.FileExtractors.FilesExtractor;
using ImageResolver.Domain.Models;
using ImageResolver.Domain.ScaResolver;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.ScaResolver.ManifestFiles;

namespace ScaResolver.ScanExecutor;

/// <summary>
/// Keeps no state of its own between calls beyond the injected services, so each public method call
/// stands alone.
/// </summary>
public sealed class CloudScanExecutor
{
    private readonly IExtendedLogger _logger;
    private readonly ISastService _sastService;
    private readonly IScaAppClient _scaAppClient;
    private readonly ISourceResolver _sourceResolver;
    private readonly ICustomConverter _customConverter;
    private readonly IImageSourceCodeResolver _imageSourceCodeResolver;
    private readonly IFilesExtractor _filesExtractor;
    private readonly IManifestFilesContextProvider _manifestFilesContextProvider;
    private readonly IStoreManifestFiles _storeManifestFiles;

    public CloudScanExecutor(ICustomConverter customConverter,
        ISourceResolver sourceResolver,
        IScaAppClient scaAppClient,
        ISastService sastService,
        IExtendedLogger logger,
        IImageSourceCodeResolver imageSourceCodeResolver,
        IFilesExtractor filesExtractor,
        IManifestFilesContextProvider manifestFilesContextProvider,
        IStoreManifestFiles storeManifestFiles)
    {
        _customConverter = customConverter;
        _sourceResolver = sourceResolver;
        _scaAppClient = scaAppClient;
        _sastService = sastService;
        _logger = logger;
        _imageSourceCodeResolver = imageSourceCodeResolver;
        _filesExtractor = filesExtractor;
        _manifestFilesContextProvider = manifestFilesContextProvider;
        _storeManifestFiles = storeManifestFiles;
    }

    /// <summary>
    /// Returns a bare Success result when cloud analysis is disabled. Otherwise it returns the
    /// client's analysis result, enriched only when that result reports Success.
    /// </summary>
    public async Task<ScaAppResult> ScanProjectAsync(
        string projectName,
        string scanPath,
        ScanArguments scanArguments,
        AccessControlCredentials? accessControlCredentials,
        string scaAppUrl,
        string saveEvidencePath,
        bool disableCloudAnalysis,
        bool noUploadManifest,
        SastScanArguments sastScanArguments,
        string version,
        IPrivateDependencyInfo? privateDependencyInfo,
        IEnumerable<string> scanTags,
        bool breakOnManifestFailure,
        string? saveContainersPath,
        bool enableContainerScan,
        IEnumerable<string> containerImages)
    {
        // scanPath, sastScanArguments and the collections are not checked here. A blank project
        // name or URL fails before any network or file work starts.
        Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
        Ensure.NotNull(nameof(scanArguments), scanArguments);
        Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

        // Authentication is skipped in local mode even when credentials are supplied, because no
        // client call follows in that branch.
        if (accessControlCredentials is not null && !disableCloudAnalysis)
            await _scaAppClient.AuthenticateAsync(accessControlCredentials);

        if (disableCloudAnalysis)
        {
            //Only local analysis will be executed
            var localImageResolverResult = GetContainerResolutionResult(scanPath, scanArguments, enableContainerScan, containerImages);
            // Local mode passes no private dependency info, so private dependencies are resolved
            // without it.
            var localScanResult = _sourceResolver.ScanProjectAsync(scanPath, scanArguments.InternalExecutionId, scanArguments, []);
            // Both tasks are awaited together before .Result is read, so reading Result below
            // returns at once instead of blocking.
            await Task.WhenAll(localScanResult, localImageResolverResult);
            await SaveEvidenceResults(localScanResult.Result, saveEvidencePath);
            await SaveContainerResults(localImageResolverResult.Result, saveContainersPath);

            // No project, scan or report ids are set here, because the client is never called in
            // this branch.
            return new ScaAppResult { ScanStatusCode = ScanStatusCode.Success };
        }

        //Cloud analysis with Dependency Scan
        var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);
        // The project id is obtained before the tasks start because the SAST scan needs it.
        var containerResultsTask = GetContainerResolutionResult(scanPath, scanArguments, enableContainerScan, containerImages);
        var sastScanTask = _sastService.ScanSastScanAsync(sastScanArguments, scanPath, projectId);
        var scanResult = _sourceResolver.ScanProjectAsync(scanPath, scanArguments.InternalExecutionId, scanArguments, [], privateDependencyInfo);

        await Task.WhenAll(sastScanTask, scanResult, containerResultsTask);

        // Results are saved before validation, so evidence and container files are still written
        // when validation then throws on manifest failures.
        await SaveEvidenceResults(scanResult.Result, saveEvidencePath);
        await SaveContainerResults(containerResultsTask.Result, saveContainersPath);
        ValidateSourceResolverResult(scanResult.Result, breakOnManifestFailure);
        // Starts as an empty list, so that when noUploadManifest is set the analysis receives no
        // manifests rather than null.
        IReadOnlyCollection<ManifestFile> manifestFiles = new List<ManifestFile>().AsReadOnly();

        if (!noUploadManifest)
            manifestFiles = _manifestFilesContextProvider.GetManifests();

        var scaAppResult =
            await _scaAppClient.AnalyzeRiskAsync(scanResult.Result, sastScanTask.Result, containerResultsTask.Result, projectId, version, manifestFiles, scanTags);
        var scanId = scaAppResult.ScanId;

        // A failed analysis is returned as is, without the extra client calls below.
        if (scaAppResult.ScanStatusCode != ScanStatusCode.Success)
            return scaAppResult;

        scaAppResult.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(scaAppResult.RiskReportId);
        scaAppResult.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(scaAppResult.RiskReportId);
        // The base URL has its trailing slashes trimmed, so a URL given with or without a final
        // "/" yields the same link.
        scaAppResult.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), scaAppResult.RiskReportId.ToString());
        scaAppResult.PolicyEvaluation = await GetPolicyEvaluationAsync(scanId);

        return scaAppResult;
    }

    /// <summary>
    /// When scanning is disabled, returns an empty ContainerResolution, which is still saved and
    /// sent for analysis. When the resolver reports an invalid result, it logs the error and
    /// returns null.
    /// </summary>
    private async Task<ContainerResolution> GetContainerResolutionResult(string scanPath, IScanArguments scanArguments, bool isContainerScanningEnabled, IEnumerable<string> containerImages)
    {
        if (!isContainerScanningEnabled) return new ContainerResolution();

        // The Dockerfile and environment-file lookups take no exclude patterns, while the compose
        // and Helm lookups honour scanArguments.ExcludePatterns.
        var dockerfilesPath = _filesExtractor.ExtractDockerfilesPaths(scanPath);
        var dockerfilesEnvPath = _filesExtractor.ExtractDockerfilesEnvPaths(scanPath);
        var dockerComposeFilesPaths = _filesExtractor.ExtractDockerComposeFilesPaths(scanPath, scanArguments.ExcludePatterns.Patterns);
        var helmFilePaths = _filesExtractor.ExtractHelmTemplateFilePaths(scanPath, scanArguments.ExcludePatterns.Patterns);

        var imageSourceCodeResolverResult = await _imageSourceCodeResolver.ExtractImagesAndResolvePackages(new SourceCodeScanModel()
        {
            ScanId = scanArguments.ScanId,
            TenantId = scanArguments.TenantId,
            ProjectFolderPath = scanPath,
            Images = containerImages,
            InputFilesToScan = new InputFilesToScan()
            {
                AnalyzedDockerfiles = dockerfilesPath,
                AnalyzedSettingsFiles = dockerfilesEnvPath,
                AnalyzeDockerComposeFiles = dockerComposeFilesPaths,
                AnalyzeHelmFiles = helmFilePaths
            }
        });

        if (imageSourceCodeResolverResult.IsValid)
            return imageSourceCodeResolverResult.Result;

        _logger.Error(imageSourceCodeResolverResult.Error, imageSourceCodeResolverResult.Exception);
        return null;
    }

    /// <summary>
    /// Uses previously saved files in place of a fresh scan. resolverResultPath must point to a
    /// readable resolver result, while containersResultPath and manifestsPath are optional.
    /// </summary>
    public async Task<ScaAppResult> UploadScanFromFileAsync(
        string projectName,
        string scaAppUrl,
        string manifestsPath,
        string resolverResultPath,
        SastScanArguments sastScanArguments,
        AccessControlCredentials? accessControlCredentials,
        string version,
        IEnumerable<string> scanTags,
        bool breakOnManifestFailure,
        string? containersResultPath
        )
    {
        Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
        Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

        // Unlike ScanProjectAsync, there is no local-only mode here, so supplied credentials are
        // always used.
        if (accessControlCredentials is not null)
            await _scaAppClient.AuthenticateAsync(accessControlCredentials);

        var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);
        // These loads run one after another. A malformed resolver or container file throws
        // ParsingError before any analysis is requested.
        var sourceResolverResult = await GetPreviousSourceResolverResult(resolverResultPath);
        var sastResult = await GetSastResults(projectId, sastScanArguments);
        var containerResults = await GetPreviousContainersResult(containersResultPath);

        ValidateSourceResolverResult(sourceResolverResult, breakOnManifestFailure);
        IReadOnlyCollection<ManifestFile> manifestFiles = new List<ManifestFile>().AsReadOnly();

        if (!string.IsNullOrEmpty(manifestsPath))
        {
            // Only the package manager files recorded in the loaded resolution results are passed
            // on to be stored.
            var resolvedPackagesFiles = sourceResolverResult.DependencyResolutionResults.Select(x => x.PackageManagerFile);
            // Store runs before GetManifests, so the list sent for analysis is whatever the
            // provider returns after that call. A fresh ScanArguments is used because no scan
            // arguments are available in this path.
            await _storeManifestFiles.Store(manifestsPath, new ScanArguments(), resolvedPackagesFiles);
            manifestFiles = _manifestFilesContextProvider.GetManifests();
        }

        var scaAppResult =
            await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastResult, containerResults, projectId, version, manifestFiles, scanTags);
        var scanId = scaAppResult.ScanId;

        if (scaAppResult.ScanStatusCode != ScanStatusCode.Success)
            return scaAppResult;

        scaAppResult.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(scaAppResult.RiskReportId);
        scaAppResult.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(scaAppResult.RiskReportId);
        scaAppResult.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), scaAppResult.RiskReportId.ToString());
        scaAppResult.PolicyEvaluation = await GetPolicyEvaluationAsync(scanId);

        return scaAppResult;
    }

    /// <summary>
    /// With no saved SAST result path, this asks the SAST service to scan with an empty scan path.
    /// Otherwise it returns the saved file's text and switches the project's exploitable path
    /// setting on.
    /// </summary>
    private async Task<string> GetSastResults(Guid scaProjectId, SastScanArguments arguments)
    {
        if (arguments.SastResultPath.IsNullOrEmpty()) 
            return await _sastService.ScanSastScanAsync(arguments, string.Empty, scaProjectId);

        var results = await GetPreviousSastResults(arguments.SastResultPath);
        await _sastService.ToggleExploitablePath(scaProjectId, true);

        return results;
    }

    /// <summary>
    /// Turns a null deserialization result into a ScanExecutionException with ParsingError, so
    /// callers always get a non-null result or an exception.
    /// </summary>
    private async Task<SourceResolverResult> GetPreviousSourceResolverResult(string resolverResultPath)
    {
        var result = await _customConverter.DeserializeFromJsonFile<SourceResolverResult>(resolverResultPath);

        if (result == null)
            throw new ScanExecutionException($"The resolver result provided is not in the correct format. Path to the provided file {resolverResultPath}", ErrorCodes.ParsingError);

        return result;
    }

    /// <summary>
    /// The file's text is returned unparsed. Its format is not checked here.
    /// </summary>
    private static async Task<string> GetPreviousSastResults(string sastResultPath)
    {
        var result = await File.ReadAllTextAsync(sastResultPath);

        if (result == null) 
            throw new ScanExecutionException($"The Sast results provided is not in the correct format. Path to the provided file {sastResultPath}", ErrorCodes.ParsingError);

        return result;
    }

    /// <summary>
    /// A blank path means no container results were saved, and null is then passed on to the
    /// analysis call.
    /// </summary>
    private async Task<ContainerResolution?> GetPreviousContainersResult(string? containersResultPath)
    {
        if (containersResultPath.IsNullOrWhitespace())
            return null;

        var result = await _customConverter.DeserializeFromJsonFile<ContainerResolution>(containersResultPath);

        if (result == null)
            throw new ScanExecutionException($"The containers resolution result provided is not in the correct format. Path to the provided file is: {containersResultPath}", ErrorCodes.ParsingError);

        return result;
    }
    /// <summary>
    /// For example, base "x/", project "p" and report "r" give
    /// "x/#/projects/p/reports/r/packages/all".
    /// </summary>
    private static string BuildRiskReportLink(string scaAppUrl, string projectId, string riskReportId)
    {
        return $"{scaAppUrl.TrimEnd('/')}/#/projects/{projectId}/reports/{riskReportId}/packages/all";
    }

    /// <summary>
    /// Does nothing for a blank path. Missing parent directories are created before the JSON is
    /// written.
    /// </summary>
    private async Task SaveEvidenceResults(SourceResolverResult sourceResolverResult, string saveEvidencePath)
    {
        if (saveEvidencePath.IsNullOrWhitespace())
            return;

        try
        {
            var directory = Path.GetDirectoryName(saveEvidencePath);
            if (directory != null && Directory.Exists(directory) == false)
            {
                Directory.CreateDirectory(directory);
            }

            await _customConverter.SerializeToJsonFile(sourceResolverResult, saveEvidencePath);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new ScanExecutionException($"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}", ErrorCodes.InsufficientPermissions, ex);
        }
    }
    /// <summary>
    /// Mirrors SaveEvidenceResults for the container resolution, including the blank-path no-op and
    /// directory creation.
    /// </summary>
    private async Task SaveContainerResults(ContainerResolution containerResolution, string saveContainersPath)
    {
        if (saveContainersPath.IsNullOrWhitespace())
            return;

        try
        {
            var directory = Path.GetDirectoryName(saveContainersPath);
            if (directory != null && Directory.Exists(directory) == false)
            {
                Directory.CreateDirectory(directory);
            }

            await _customConverter.SerializeToJsonFile(containerResolution, saveContainersPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new ScanExecutionException($"Cannot save containers report, not enough permissions for the path: {saveContainersPath}", ErrorCodes.InsufficientPermissions, ex);
        }
    }
    /// <summary>
    /// The validator is given the logger and returns whether the result is incomplete. Incomplete
    /// results throw PackageManagerError only when breakOnManifestFailure is set, and otherwise the
    /// scan continues.
    /// </summary>
    private void ValidateSourceResolverResult(SourceResolverResult sourceResolverResult, bool breakOnManifestFailure)
    {
        var containsManifestFailures = SourceResolverResultValidator.SourceResolverResultIsIncomplete(sourceResolverResult, _logger);

        if (containsManifestFailures && breakOnManifestFailure)
            throw new ScanExecutionException("Failed to resolve dependencies for some package manager.", ErrorCodes.PackageManagerError);
    }

    /// <summary>
    /// Any failure while fetching the policy evaluation is logged as a warning and turned into an
    /// empty list, so a successful analysis is not failed by this last step.
    /// </summary>
    private async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
    {
        try
        {
            return await _scaAppClient.GetPolicyEvaluationAsync(scanId);
        }
        catch (Exception ex)
        {
            _logger.Warning("There was a problem getting the policy evaluation.", ex);
            return new List<PolicyDto>();
        }
    }
}
