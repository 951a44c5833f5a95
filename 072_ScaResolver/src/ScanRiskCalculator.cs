/*
 * Decides whether a risk report summary has findings at or above a chosen severity threshold; a
 * null summary never exceeds it.
 */
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaResolver
{
    public static class ScanRiskCalculator
    {
        public static bool IsThresholdExceeded(RiskReportSummaryDto riskReportSummary, SeverityThreshold severityThreshold)
        {
            if (riskReportSummary == null)
            {
                return false;
            }

            // Checks run from high to low, and the first nonzero count whose level the threshold
            // admits by enum order returns true.
            if (riskReportSummary.HighVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.High)
            {
                return true;
            }

            if (riskReportSummary.MediumVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Medium)
            {
                return true;
            }

            return riskReportSummary.LowVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Low;
        }
    }
}
