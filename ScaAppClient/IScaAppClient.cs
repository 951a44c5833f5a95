/*
 * Defines the top-level client surface and the scan status states it reports. Callers
 * authenticate, get or create a project by name, and submit resolver, SAST and container results
 * with manifest files and tags to start a risk analysis for that project. The scan id from that
 * analysis is then used to poll status and fetch the summary and policy evaluations. Warnings are
 * fetched by risk report id, and project settings are read or upserted by project id.
 */
using ImageResolver.Domain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.ScaResolver.ManifestFiles;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.Settings.DTO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient
{
    /// <summary>
    /// Success and Completed take the same value as Done, so all three names compare equal.
    /// </summary>
    public enum ScanStatusCode
    {
        Failed,
        Done,
        Scanning,
        Pending,
        Unknown,
        Success = Done,
        Completed = Done
    }

    public interface IScaAppClient
    {
        Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);

        Task<Guid> GetOrCreateProjectAsync(string projectName);

        Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, string sastResult, ContainerResolution containerResolution, Guid projectId, string version, IReadOnlyCollection<ManifestFile> manifestFiles, IEnumerable<string> scanTags);

        Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);

        Task<Dtos.ScanSummaryDto> GetRiskReportSummaryAsync(Guid scanId);

        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);

        Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);

        Task<ProjectSettingsDto?> GetProjectSettings(Guid projectId);

        Task UpsertProjectSettings(Guid projectId, ProjectSettingsDto projectSettingsDto);

    }
}
