/*
 * Pairs a warning code with the file it affects in a risk report.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults.RiskReports;

public sealed class RiskReportWarningDto {
    public string WarningCode { get; set; }
    public string AffectedFile { get; set; }
}
