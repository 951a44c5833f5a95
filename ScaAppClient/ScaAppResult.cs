using System;
using System.Collections.Generic;
using ScaAppClient.Dtos;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaAppClient;

public sealed class ScaAppResult
{
	/// <summary>
	/// Not empty only if the report finished.
	/// </summary>
	public Guid RiskReportId { get; set; }

	public Guid ScanId { get; set; }

	/// <summary>
	/// The status of the risk report generation.
	/// </summary>
	public ScanStatusCode ScanStatusCode { get; set; }

	public string RiskReportUrl { get; set; }

	/// <summary>
	/// Full list of warnings related to the RiskReport generation process. 
	/// </summary>
	public IReadOnlyCollection<RiskReportWarningDto> RiskReportWarnings { get; set; }
	
	/// <summary>
	/// RiskReport counters summary
	/// </summary>
	public ScanSummaryDto RiskReportSummary { get; set; }

	/// <summary>
	/// Evaluation output of the policies that match the current scan. 
	/// </summary>
	public IReadOnlyCollection<PolicyDto> PolicyEvaluation { get; set; }
}
