using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.Settings.DTO;

namespace ScaAppClient
{
    /// <summary>
    /// The SCA application client
    /// </summary>
    public interface IScaAppClient
    {
        /// <summary>
        /// Authenticates the client with the specified credentials
        /// </summary>
        Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);

        /// <summary>
        /// Gets the id of the specified project, creating the project when needed
        /// </summary>
        Task<Guid> GetOrCreateProjectAsync(string projectName);

        /// <summary>
        /// Starts the risk analysis for the specified project
        /// </summary>
        Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid projectId, string version);

        /// <summary>
        /// Gets the scan status
        /// </summary>
        Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);

        /// <summary>
        /// Gets the risk report summary
        /// </summary>
        Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);

        /// <summary>
        /// Gets the risk report warnings
        /// </summary>
        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);

        /// <summary>
        /// Uploads the manifest files of the specified scan
        /// </summary>
        Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);

        /// <summary>
        /// Gets the policy evaluation of the specified scan
        /// </summary>
        Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);

        /// <summary>
        /// Gets the project settings
        /// </summary>
        Task<ProjectSettingsDto> GetProjectSettings(Guid projectId);

        /// <summary>
        /// Updates or inserts the project settings
        /// </summary>
        Task UpsertProjectSettings(Guid projectId, ProjectSettingsDto projectSettingsDto);
    }
}
