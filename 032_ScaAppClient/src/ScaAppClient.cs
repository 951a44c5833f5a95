/*
 * Gives callers one entry point over several service clients. AnalyzeRiskAsync runs the main flow
 * in order: it starts a scan (upload plus creation), polls its status at the configured delay, and
 * fetches the risk report id only if the scan reached Done. The other public methods check their
 * arguments and delegate to a single service client. Configuration supplies the teams for new
 * projects and the polling delay and retry count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using System.IO;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.ProjectManagement;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.ScanService;
using ScaAppClient.ServiceClients.Settings;
using ScaAppClient.ServiceClients.Settings.DTO;

namespace ScaAppClient
{
    public sealed class ScaAppClient : IScaAppClient
    {
        private readonly IAccessControlClient _accessControlClient;
        private readonly IPolicyManagementServiceClient _policyManagementServiceClient;
        private readonly ISettingsServiceClient _settingsServiceClient;
        private readonly IProjectManagementServiceClient _projectManagementServiceClient;
        private readonly IRiskManagementServiceClient _riskManagementServiceClient;
        /// <summary>
        /// Supplies ProjectTeams for newly created projects, plus the poll delay and the maximum
        /// number of status checks.
        /// </summary>
        private readonly IScaAppClientConfiguration _scaAppConfiguration;
        private readonly IScanRunnerClient _scanRunnerClient;

        public ScaAppClient(
            IScaAppClientConfiguration scaAppClientConfiguration,
            IScanRunnerClient scanRunnerClient,
            IAccessControlClient accessControlClient,
            IProjectManagementServiceClient projectManagementServiceClient,
            IRiskManagementServiceClient riskManagementServiceClient,
            IPolicyManagementServiceClient policyManagementServiceClient,
            ISettingsServiceClient settingsServiceClient
        )
        {
            _scaAppConfiguration = scaAppClientConfiguration;
            _scanRunnerClient = scanRunnerClient;
            _accessControlClient = accessControlClient;
            _projectManagementServiceClient = projectManagementServiceClient;
            _riskManagementServiceClient = riskManagementServiceClient;
            _policyManagementServiceClient = policyManagementServiceClient;
            _settingsServiceClient = settingsServiceClient;
        }

        public async Task AuthenticateAsync(AccessControlCredentials accessControlCredentials)
        {
            Ensure.NotNull(nameof(accessControlCredentials), accessControlCredentials);
            await _accessControlClient.AuthenticateAsync(accessControlCredentials);
        }

        public async Task<Guid> GetOrCreateProjectAsync(string projectName)
        {
            // Rejects null or whitespace names before any remote call.
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);

            Guid? projectId = await _projectManagementServiceClient.GetProjectIdAsync(projectName);

            // Creation happens only when the lookup by name returns null; an existing project is
            // returned as is, and the configured teams are not applied to it.
            return projectId ?? await _projectManagementServiceClient.CreateProjectAsync(projectName, _scaAppConfiguration.ProjectTeams);
        }

        public async Task<ScaAppResult> AnalyzeRiskAsync(
            SourceResolverResult sourceResolverResult,
            string sastResult,
            Guid projectId,
            string version
        )
        {
            Ensure.NotNull(nameof(sourceResolverResult), sourceResolverResult);

            // Starting the scan also uploads the zipped results. The returned id drives both the
            // polling and the report lookup.
            var scanId = await _scanRunnerClient.StartScanAsync(sourceResolverResult, sastResult, projectId, version);

            // This can wait for about the delay times the retry count; for example, a 10-second
            // delay with 30 retries can wait roughly 300 seconds.
            var status = await SampleRequestStateUntilFinishedAsync(scanId);

            return new ScaAppResult
            {
                ScanId = scanId,
                ScanStatusCode = status,
                RiskReportId = status == ScanStatusCode.Done ? await GetRiskReportIdAsync(scanId) : Guid.Empty
            };
        }

        public async Task<ScanStatusCode> GetScanStatusAsync(Guid scanId)
        {
            Ensure.NotNull(nameof(scanId), scanId);
            return await _riskManagementServiceClient.GetScanStatusAsync(scanId);
        }

        public async Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId)
        {
            Ensure.NotNull(nameof(riskReportId), riskReportId);
            return await _riskManagementServiceClient.GetRiskReportSummaryAsync(riskReportId);
        }

        public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId)
        {
            Ensure.NotNull(nameof(riskReportId), riskReportId);
            return await _riskManagementServiceClient.GetRiskReportWarningsAsync(riskReportId);
        }

        /// <summary>
        /// A null collection or scan path is rejected. An empty collection returns without any
        /// remote call.
        /// </summary>
        public async Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath,
            Guid scanId)
        {
            Ensure.NotNull(nameof(scanId), scanId);
            Ensure.NotNull(nameof(manifestFiles), manifestFiles);
            Ensure.NotNull(nameof(scanPath), scanPath);

            if (manifestFiles.IsNullOrEmpty()) return;
            await _riskManagementServiceClient.UploadManifestFilesAsync(manifestFiles, scanPath, scanId);
        }

        public async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
        {
            Ensure.NotNull(nameof(scanId), scanId);
            return await _policyManagementServiceClient.GetPolicyEvaluationAsync(scanId);
        }

        /// <summary>
        /// This method is not async, so an argument check that fails throws at the call itself
        /// rather than inside the returned task. The settings client's task is passed through
        /// unchanged.
        /// </summary>
        public Task<ProjectSettingsDto> GetProjectSettings(Guid projectId)
        {
            Ensure.NotNull(nameof(projectId), projectId);
            return _settingsServiceClient.GetProjectSettings(projectId);
        }

        /// <summary>
        /// As with GetProjectSettings, argument failures throw synchronously and the upsert task is
        /// returned unawaited.
        /// </summary>
        public Task UpsertProjectSettings(Guid projectId, ProjectSettingsDto projectSettingsDto)
        {
            Ensure.NotNull(nameof(projectId), projectId);
            Ensure.NotNull(nameof(projectSettingsDto), projectSettingsDto);
            return _settingsServiceClient.UpsertProjectSettings(projectId, projectSettingsDto);
        }

        /// <summary>
        /// Called only after polling has seen Done.
        /// </summary>
        private async Task<Guid> GetRiskReportIdAsync(Guid scanId)
        {
            Ensure.NotNull(nameof(scanId), scanId);
            return await _riskManagementServiceClient.GetRiskReportIdAsync(scanId);
        }

        /// <summary>
        /// Polls at the configured delay for at most ScanReportMaxRetries attempts. It stops early
        /// on Done. If the retries run out, the last status seen is returned.
        /// </summary>
        private async Task<ScanStatusCode> SampleRequestStateUntilFinishedAsync(Guid scanId)
        {
            // Each poll goes through the public GetScanStatusAsync, so every attempt is one status
            // request to the risk management client.
            Func<Task<ScanStatusCode>> getScanStatus = async () => await GetScanStatusAsync(scanId);

            ScanStatusCode status = await getScanStatus.RunPeriodicUntilAsync(
                TimeSpan.FromSeconds(_scaAppConfiguration.ScanReportWaitForFinishDelayInSeconds),
                conditionFunction: status => status == ScanStatusCode.Done,
                count: _scaAppConfiguration.ScanReportMaxRetries);

            return status;
        }
    }
}
