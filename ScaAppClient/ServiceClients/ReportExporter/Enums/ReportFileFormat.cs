/*
 * Pairs report kind with serialization: scan reports in four formats and CycloneDX in two.
 */
namespace ScaAppClient.ServiceClients.ReportExporter.Enums
{
    public enum ReportFileFormat
    {
        ScanReportJson,
        ScanReportXml,
        ScanReportCsv,
        ScanReportPdf,
        CycloneDxJson,
        CycloneDxXml
    }

}
