/*
 * Acts as the entry point for scan workflows, checking arguments and passing each call on to the
 * matching service client. GetOrCreateProjectAsync handles project setup, and AnalyzeRiskAsync
 * starts a scan and polls it until it finishes. The remaining methods read status, summaries,
 * warnings, policy results and project settings by scan or project id. The configuration supplies
 * project teams and tags plus the polling delay and retry limit, and it is read at call time.
 */
using Peldera.Infra;
using Newtonsoft.Json;
using ScaAppClient.Infrastructure.Http.ErrorHandling;
using ScaAppClient.Infrastructure.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ImageResolver.Domain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.ScaResolver.ManifestFiles;
using Peldera.Logging.Abstractions.Interfaces;
using ScaAppClient.Dtos;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.BffClient;
using ScaAppClient.ServiceClients.BffClient.RiskReport;
using ScaAppClient.ServiceClients.PolicyManagement;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.ProjectManagement;
using ScaAppClient.ServiceClients.ProjectManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.ScanService;
using ScaAppClient.ServiceClients.Settings;
using ScaAppClient.ServiceClients.Settings.DTO;

namespace ScaAppClient;

[SuppressMessage("Major Code Smell", "S4136:Method overloads should be grouped together", Justification = "Sonarcloud is wrong :-)")]
public sealed class ScaAppClient : IScaAppClient
{
	private readonly IAccessControlClient _accessControlClient;
	private readonly IPolicyManagementServiceClient _policyManagementServiceClient;
	private readonly ISettingsServiceClient _settingsServiceClient;
	private readonly IExtendedLogger _logger;
	private readonly IProjectManagementServiceClient _projectManagementServiceClient;
	private readonly IRiskManagementServiceClient _riskManagementServiceClient;
	private readonly IScaAppClientConfiguration _scaAppConfiguration;
	private readonly IScanRunnerClient _scanRunnerClient;
	private readonly IBffServiceClient _bffServiceClient;

	public ScaAppClient(
        IScaAppClientConfiguration scaAppClientConfiguration,
		IScanRunnerClient scanRunnerClient,
		IAccessControlClient accessControlClient,
		IProjectManagementServiceClient projectManagementServiceClient,
		IRiskManagementServiceClient riskManagementServiceClient,
		IPolicyManagementServiceClient policyManagementServiceClient,
		ISettingsServiceClient settingsServiceClient,
		IBffServiceClient bffServiceClient,
		IExtendedLogger logger)
	{
		_scaAppConfiguration = scaAppClientConfiguration;
		_scanRunnerClient = scanRunnerClient;
		_accessControlClient = accessControlClient;
		_projectManagementServiceClient = projectManagementServiceClient;
		_riskManagementServiceClient = riskManagementServiceClient;
		_policyManagementServiceClient = policyManagementServiceClient;
		_settingsServiceClient = settingsServiceClient;
		_bffServiceClient = bffServiceClient;
		_logger = logger;
	}


	/// <inheritdoc />
	public Task AuthenticateAsync(AccessControlCredentials accessControlCredentials)
	{
		Ensure.NotNull(nameof(accessControlCredentials), accessControlCredentials);
		// Authentication is passed to the access control client, which RestClientService also asks
		// for tokens and headers when it builds clients.
		return _accessControlClient.AuthenticateAsync(accessControlCredentials);
	}

	/// <inheritdoc />
	public async Task<Guid> GetOrCreateProjectAsync(string projectName)
	{
		Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
		
		// A null result means no project has that name, so one is created with the configured
		// teams and tags. Otherwise the existing project is reused and its id is returned.
		var project = await _projectManagementServiceClient.GetProjectIdAsync(projectName);
		if (project == null)
		{
			return await _projectManagementServiceClient.CreateProjectAsync(projectName, _scaAppConfiguration.ProjectTeams, _scaAppConfiguration.ProjectTags);
		}

		// An existing project is updated only when teams or tags are configured; when both are
		// empty, no update request is sent.
		if (_scaAppConfiguration.ProjectTeams.IsNullOrEmpty() == false 
			|| _scaAppConfiguration.ProjectTags.IsNullOrEmpty() == false)
		{
			// The DTO starts from the project's current values, so only the configured fields
			// change. With teams set and tags empty, for example, the project keeps its tags and
			// gets the new teams.
			var dto = UpdateProjectDto.Map(project);
			dto.AssignedTeams = _scaAppConfiguration.ProjectTeams.IsNullOrEmpty() == false ? _scaAppConfiguration.ProjectTeams : dto.AssignedTeams;
			// Configured tags are key:value strings that are turned into a dictionary here, so
			// env:prod becomes key env with value prod. CreateProjectAsync above receives the raw
			// strings instead.
			dto.Tags = _scaAppConfiguration.ProjectTags.IsNullOrEmpty() == false ? TagsParser.Parse(_scaAppConfiguration.ProjectTags) : dto.Tags;
			await _projectManagementServiceClient.UpdateProjectAsync(project.Id, dto);
		}

		return project.Id;
	}

	/// <inheritdoc />
	public async Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, string sastResult,
		ContainerResolution containerResolution, Guid projectId, string version, IReadOnlyCollection<ManifestFile> manifestFiles, IEnumerable<string> scanTags)
	{
		Ensure.NotNull(nameof(sourceResolverResult), sourceResolverResult);

		var scanId = await _scanRunnerClient.StartScanAsync(sourceResolverResult, sastResult, containerResolution, projectId, version, manifestFiles, scanTags);
		// Polling stops once the status is neither Scanning nor Pending, and the number of polls
		// is bounded by the configured retry count.
		var scanStatus = await SampleRequestStateUntilFinishedAsync(scanId);

		// Only a Done status yields a risk report id, which equals the scan id; any other status
		// leaves RiskReportId as Guid.Empty.
		return new ScaAppResult
		{
			ScanId = scanId,
			ScanStatusCode = scanStatus,
			RiskReportId = scanStatus == ScanStatusCode.Done ? scanId : Guid.Empty,
		};
	}

	/// <inheritdoc />
	public Task<ScanStatusCode> GetScanStatusAsync(Guid scanId)
	{
		// This method is also the poll step that SampleRequestStateUntilFinishedAsync repeats
		// during AnalyzeRiskAsync.
		Ensure.NotNull(nameof(scanId), scanId);
		return _riskManagementServiceClient.GetScanStatusAsync(scanId);
	}

	/// <inheritdoc />
	public async Task<ScanSummaryDto> GetRiskReportSummaryAsync(Guid scanId)
	{
		Ensure.NotNull(nameof(scanId), scanId);
		// Both BFF requests start before either is awaited, so they run concurrently. Once WhenAll
		// completes, reading Result does not block.
		var riskReport = _bffServiceClient.GetRiskReportSummary(scanId);
		var containersReport = _bffServiceClient.GetContainerVulnerabilitiesCountersAsync(scanId);
		// If either request fails, WhenAll rethrows and no summary is built.
		await Task.WhenAll(riskReport, containersReport);
		return new ScanSummaryDto()
		{
			RiskSummary = riskReport.Result,
			ContainersRiskSummary = containersReport.Result
		};
	}

	/// <inheritdoc />
	public Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId)
	{
		Ensure.NotNull(nameof(riskReportId), riskReportId);
		return _riskManagementServiceClient.GetRiskReportWarningsAsync(riskReportId);
	}

	/// <inheritdoc />
	public Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
	{
		Ensure.NotNull(nameof(scanId), scanId);
		return _policyManagementServiceClient.GetPolicyEvaluationAsync(scanId);
	}

	/// <inheritdoc />
	public Task<ProjectSettingsDto> GetProjectSettings(Guid projectId)
	{
		Ensure.NotNull(nameof(projectId), projectId);
		return _settingsServiceClient.GetProjectSettings(projectId);
	}

	/// <inheritdoc />
	public Task UpsertProjectSettings(Guid projectId, ProjectSettingsDto projectSettingsDto)
	{
		Ensure.NotNull(nameof(projectId), projectId);
		Ensure.NotNull(nameof(projectSettingsDto), projectSettingsDto);
		// SettingsServiceClient logs a failed update as a warning rather than throwing, so this
		// task completes even when nothing was stored.
		return _settingsServiceClient.UpsertProjectSettings(projectId, projectSettingsDto);
	}

	private Task<ScanStatusCode> SampleRequestStateUntilFinishedAsync(Guid scanId)
	{
		Func<Task<ScanStatusCode>> pollScanStatus = async () => await GetScanStatusAsync(scanId); // Ensures GetScanStatusAsync is NOT invoked only once during the retry cycles.
		// Between polls the code waits ScanReportWaitForFinishDelayInSeconds seconds. No
		// cancellation token is passed, and ScanReportMaxRetries limits the cycles.
		return pollScanStatus.RunPeriodicUntilAsync(TimeSpan.FromSeconds(_scaAppConfiguration.ScanReportWaitForFinishDelayInSeconds), default(CancellationToken), status => status is not (ScanStatusCode.Scanning or ScanStatusCode.Pending), _scaAppConfiguration.ScanReportMaxRetries); 
	}
}
