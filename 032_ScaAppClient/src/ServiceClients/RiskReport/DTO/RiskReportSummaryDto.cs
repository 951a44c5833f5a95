/*
 * Summary figures of one risk report: vulnerability counts by severity, total and direct package
 * counts, and the creation time.
 */
using System;

namespace ScaAppClient.ServiceClients.RiskReport.DTO;

public sealed class RiskReportSummaryDto
{
     public string RiskReportId { get; set; }
     public int HighVulnerabilityCount { get; set; }
     public int MediumVulnerabilityCount { get; set; }
     public int LowVulnerabilityCount { get; set; }
     public int TotalPackages { get; set; }
     public int DirectPackages { get; set; }
     public DateTime CreatedOn { get; set; }
}
