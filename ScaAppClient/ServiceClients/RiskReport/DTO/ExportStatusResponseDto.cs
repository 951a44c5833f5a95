/*
 * Status poll result; FileUrl is only read when ExportStatus equals exactly "Completed".
 */
using System;

namespace ScaAppClient.ServiceClients.RiskReport.DTO;

public sealed class ExportStatusResponseDto
{
    public Guid ExportId { get; set; }
    public string ExportStatus { get; set; }
    public string FileUrl { get; set; }
    public string ErrorMessage { get; set; }
}
