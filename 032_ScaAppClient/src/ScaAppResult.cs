/*
 * Result of one risk analysis. AnalyzeRiskAsync fills ScanId, ScanStatusCode and RiskReportId;
 * RiskReportId is Guid.Empty unless the scan reached Done. The other properties are left for
 * callers to fill.
 */
using System;
using System.Collections.Generic;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaAppClient
{
    public sealed class ScaAppResult
    {
        public Guid RiskReportId { get; set; }
        public Guid ScanId { get; set; }
        public ScanStatusCode ScanStatusCode { get; set; }
        public string RiskReportUrl { get; set; }
        public IReadOnlyCollection<RiskReportWarningDto> RiskReportWarnings { get; set; }
        public RiskReportSummaryDto RiskReportSummary { get; set; }
        public IReadOnlyCollection<PolicyDto> PolicyEvaluation { get; set; }
    }
}
