/*
 * Export request response; its ExportId drives status polling and the API download URL.
 */
using System;

namespace ScaAppClient.ServiceClients.RiskReport.DTO;

public sealed class ExportResponseDto
{
    public Guid ExportId { get; set; }
}
