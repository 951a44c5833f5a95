/*
 * Selects which section a report covers, with All as zero.
 */
namespace ScaAppClient.ServiceClients.ReportExporter.Enums;

public enum ReportContent
{
    All = 0,
    Packages = 1,
    Vulnerabilities = 2,
    Licenses = 3,
    Policies = 4
}
