/*
 * Decides from a scan summary's per-severity counts whether the given threshold is exceeded,
 * checking from critical down to info and stopping at the first hit.
 */
using ScaAppClient.Dtos;

namespace ScaResolver;

public static class ScanRiskCalculator
{
    public static bool IsThresholdExceeded(ScanSummaryDto scanSummary, SeverityThreshold severityThreshold)
    {
        // A missing summary or missing risk summary never counts as exceeding the threshold.
        if (scanSummary?.RiskSummary == null)
        {
            return false;
        }
        // Each check trips when its count is above zero and the threshold is at or below that
        // severity in the enum's numeric order.
        if (scanSummary.RiskSummary.CriticalVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Critical)
        {
            return true;
        }
        if (scanSummary.RiskSummary.HighVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.High)
        {
            return true;
        }
        if (scanSummary.RiskSummary.MediumVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Medium)
        {
            return true;
        }
        if (scanSummary.RiskSummary.LowVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Low)
        {
            return true;
        }
        if (scanSummary.RiskSummary.InfoVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Info)
        {
            return true;
        }

        return false;
    }
}
