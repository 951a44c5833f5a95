/*
 * Lists report kinds; None is zero, so it is the default value.
 */
namespace ScaAppClient.ServiceClients.ReportExporter.Enums;

public enum ReportType
{
    None = 0,
    Risk = 1,
    CycloneDx = 2,
    PolicyEvaluation = 3,
    UseConfigFile = 4
}
