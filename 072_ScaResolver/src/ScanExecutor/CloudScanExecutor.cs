/*
 * Runs a cloud SCA scan through the SCA service client, with a local source resolver and a SAST
 * service as collaborators. ScanProjectAsync resolves dependencies from a source folder, while
 * UploadScanFromFileAsync replays a resolver result saved earlier as JSON. Each authenticates when
 * credentials are given, gets or creates the project, overlaps SAST work with obtaining the
 * resolver result, validates it, submits it for risk analysis and may upload manifest files. Only
 * a successful analysis is enriched with report summary, warnings, a link and policy evaluation.
 */
#nullable enable
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Newtonsoft.Json;
using ScaAppClient;
using ScaAppClient.ServiceClients.AccessControl;
using ScaResolver.ScanExecutor.Sast;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ScaResolver.ScanExecutor
{
    /// <summary>
    ///     This class executes the SCA Scan by using the Sources Resolver and the SCA APP Client
    /// </summary>
    public sealed class CloudScanExecutor
    {
        private readonly IExtendedLogger _logger;
        private readonly ISastService _sastService;
        private readonly IScaAppClient _scaAppClient;
        private readonly ISourceResolver _sourceResolver;

        public CloudScanExecutor(
            IScaAppClient scaAppClient,
            ISourceResolver sourceResolver,
            ISastService sastService,
            IExtendedLogger logger)
        {
            _sourceResolver = sourceResolver;
            _scaAppClient = scaAppClient;
            _sastService = sastService;
            _logger = logger;
        }

        public async Task<ScaAppResult> ScanProjectAsync(
            string projectName,
            string scanPath,
            ScanArguments scanArguments,
            AccessControlCredentials? accessControlCredentials,
            string scaAppUrl,
            string? saveEvidencePath,
            bool disableCloudAnalysis,
            bool noUploadManifest,
            SastScanArguments sastScanArguments,
            string version,
            IPrivateDependencyInfo privateDependencyInfo,
            IEnumerable<string>? scanTags,
            bool breakOnManifestFailure)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            // Authentication is skipped when no credentials are given and also when cloud analysis
            // is disabled, since the local-only branch below makes no service call.
            if (accessControlCredentials is not null && !disableCloudAnalysis)
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);

            // In the local-only branch, resolution runs without privateDependencyInfo and the
            // result is not validated. The returned result carries only a Success status, with no
            // scan or report ids.
            if (disableCloudAnalysis)
            {
                var localScanResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments);
                SaveEvidenceResults(
                    localScanResult.SourceResolverResult,
                    saveEvidencePath);

                return new ScaAppResult
                {
                    ScanStatusCode = ScanStatusCode.Success
                };
            }

            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);

            // The SAST task starts before dependency resolution and is awaited after it, so both
            // run at the same time. The project id lets the SAST service switch the project's
            // exploitable path setting.
            var sastScanTask = _sastService.ScanSastScanAsync(sastScanArguments, scanPath, projectId);

            var scanResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments, privateDependencyInfo);

            var sastResults = await sastScanTask;

            // Evidence is written before validation, so the file exists even when validation
            // throws.
            SaveEvidenceResults(scanResult.SourceResolverResult, saveEvidencePath);

            ValidateSourceResolverResult(scanResult.SourceResolverResult, breakOnManifestFailure);

            var scaAppResult = await _scaAppClient.AnalyzeRiskAsync(
                scanResult.SourceResolverResult,
                sastResults,
                projectId,
                version,
                scanTags);

            var scanId = scaAppResult.ScanId;

            // Manifests are uploaded before the status check, so they are sent even when the
            // analysis did not succeed.
            if (!noUploadManifest)
                await _scaAppClient.UploadManifestFilesAsync(
                    GetManifestFiles(scanResult.SourceResolverResult, scanPath),
                    scanPath,
                    scanId);

            // A non-success result is returned as received, without summary, warnings, link or
            // policy data.
            if (scaAppResult.ScanStatusCode != ScanStatusCode.Success)
                return scaAppResult;


            scaAppResult.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), scaAppResult.RiskReportId.ToString());

            scaAppResult.PolicyEvaluation = await GetPolicyEvaluationAsync(scanId);

            return scaAppResult;
        }

        /// <summary>
        /// resolverResultPath must hold a serialized SourceResolverResult. Manifests are uploaded
        /// only when manifestsPath is set, and manifest paths are resolved relative to it.
        /// </summary>
        public async Task<ScaAppResult> UploadScanFromFileAsync(
            string projectName,
            string scaAppUrl,
            string? manifestsPath,
            string resolverResultPath,
            SastScanArguments sastScanArguments,
            AccessControlCredentials? accessControlCredentials,
            string version,
            IEnumerable<string>? scanTags,
            bool breakOnManifestFailure)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            if (accessControlCredentials is not null)
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);

            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);

            // The SAST task starts before the resolver file is read and is awaited after,
            // mirroring the overlap in ScanProjectAsync.
            var sastScanTask = GetSastResults(projectId, sastScanArguments);

            var sourceResolverResult = await GetPreviousSourceResolverResult(resolverResultPath);

            var sastResults = await sastScanTask;

            ValidateSourceResolverResult(sourceResolverResult, breakOnManifestFailure);

            var scaAppResult =
                await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastResults, projectId, version, scanTags);

            var scanId = scaAppResult.ScanId;

            if (!string.IsNullOrEmpty(manifestsPath))
                await _scaAppClient.UploadManifestFilesAsync(
                    GetManifestFiles(sourceResolverResult, manifestsPath),
                    manifestsPath,
                    scanId);

            if (scaAppResult.ScanStatusCode != ScanStatusCode.Success)
                return scaAppResult;

            scaAppResult.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), scaAppResult.RiskReportId.ToString());

            scaAppResult.PolicyEvaluation = await GetPolicyEvaluationAsync(scanId);

            return scaAppResult;
        }


        /// <summary>
        /// With no saved SAST path, a SAST scan runs with an empty scan path. Otherwise the saved
        /// file's text is returned and the project's exploitable path setting is switched on.
        /// </summary>
        private async Task<string?> GetSastResults(Guid scaProjectId, SastScanArguments arguments)
        {
            if (arguments.SastResultPath.IsNullOrEmpty())
                return await _sastService.ScanSastScanAsync(arguments, string.Empty, scaProjectId);

            var results = await GetPreviousSastResults(arguments.SastResultPath);
            await _sastService.ToggleExploitablePath(scaProjectId, true);

            return results;
        }

        private static async Task<SourceResolverResult> GetPreviousSourceResolverResult(string resolverResultPath)
        {
            using var reader = new StreamReader(resolverResultPath);

            // JSON that deserializes to null, such as the literal null, becomes a
            // ScanExecutionException with ParsingError.
            return JsonConvert.DeserializeObject<SourceResolverResult>(await reader.ReadToEndAsync()) ??
                   throw new ScanExecutionException(
                       "The resolver result provided is not in the correct format. Path to the provided file " +
                       resolverResultPath, ErrorCodes.ParsingError);
        }

        private static async Task<string> GetPreviousSastResults(string? sastResultPath)
        {
            var sastResults = await File.ReadAllTextAsync(sastResultPath);

            if (sastResults == null)
                throw new ScanExecutionException(
                    "The Sast results provided is not in the correct format. Path to the provided file " +
                    sastResultPath, ErrorCodes.ParsingError);

            return sastResults;
        }

        private static string BuildRiskReportLink(string scaAppUrl, string projectId, string riskReportId)
        {
            // Trimming the trailing slash makes 'base/' and 'base' give the same link, e.g.
            // project P and report R yield 'base/#/projects/P/reports/R/packages/all'.
            return $"{scaAppUrl.TrimEnd('/')}/#/projects/{projectId}/reports/{riskReportId}/packages/all";
        }

        /// <summary>
        /// Only manifests whose combined path exists under scanPath are included. ToList opens
        /// every stream at once, and the streams are handed to the upload call.
        /// </summary>
        private IReadOnlyCollection<FileStream> GetManifestFiles(SourceResolverResult sourceResolverResult,
            string scanPath)
        {
            var manifestFileStreams = sourceResolverResult.DependencyResolutionResults
                .Where(resolutionResult => File.Exists(Path.Combine(scanPath, resolutionResult.PackageManagerFile)))
                .Select(resolutionResult =>
                {
                    var packageManagerPath = Path.Combine(scanPath, resolutionResult.PackageManagerFile);

                    _logger.Debug(
                        $"Manifest file relative path: {resolutionResult.PackageManagerFile}, scan path: {scanPath}, full path: {packageManagerPath}");

                    return new FileStream(
                        packageManagerPath,
                        FileMode.Open,
                        FileAccess.Read);
                }).ToList();

            return manifestFileStreams;
        }

        /// <summary>
        /// A blank path means no evidence is saved. Otherwise the parent folder is created if
        /// missing, and the file is created or overwritten with the JSON result. Only permission
        /// errors become ScanExecutionException with InsufficientPermissions; other IO errors
        /// propagate unchanged.
        /// </summary>
        private static void SaveEvidenceResults(SourceResolverResult sourceResolverResult, string? saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
                return;
            try
            {
                var folder = Path.GetDirectoryName(saveEvidencePath);
                if (folder != null && !Directory.Exists(folder)) Directory.CreateDirectory(folder);

                using var sw = File.CreateText(saveEvidencePath);
                new JsonSerializer().Serialize(sw, sourceResolverResult);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException(
                    "Cannot save evidence report, not enough permissions for the path: " + saveEvidencePath,
                    ErrorCodes.InsufficientPermissions,
                    ex);
            }
        }

        /// <summary>
        /// Throws only when some manifest failed to resolve and breakOnManifestFailure is set. With
        /// the flag off, incomplete results pass after the validator logs a warning per failing
        /// file.
        /// </summary>
        private void ValidateSourceResolverResult(SourceResolverResult sourceResolverResult, bool breakOnManifestFailure)
        {
            var hasIncompleteManifests = sourceResolverResult.SourceResolverResultIsIncomplete(_logger);

            if (hasIncompleteManifests is false || breakOnManifestFailure is false)
                return;

            throw new ScanExecutionException("Failed to resolve dependencies for some package manager.",
                ErrorCodes.PackageManagerError);
        }

        private async Task<IReadOnlyCollection<ScaAppClient.ServiceClients.PolicyManagement.DTO.PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
        {
            // The policy evaluation is optional, so we don't want to fail the scan if it fails here.
            try
            {
                return await _scaAppClient.GetPolicyEvaluationAsync(scanId);
            }
            catch (Exception ex)
            {
                _logger.Warning("There was a problem getting the policy evaluation.", ex);
                // An empty list lets callers treat a failed lookup like a scan with no policies.
                return new List<ScaAppClient.ServiceClients.PolicyManagement.DTO.PolicyDto>();
            }
        }
    }
}
