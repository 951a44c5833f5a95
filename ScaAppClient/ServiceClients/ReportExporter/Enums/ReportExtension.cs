/*
 * Lists report file extensions, numbered zero to three starting at Json.
 */
namespace ScaAppClient.ServiceClients.ReportExporter.Enums;

public enum ReportExtension
{
    Json = 0,
    Xml = 1,
    Csv = 2,
    Pdf = 3
}
