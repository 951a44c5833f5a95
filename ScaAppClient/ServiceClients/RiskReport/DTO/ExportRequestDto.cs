/*
 * Request body for a scan report export; all three Exclude flags default to true unless the caller
 * clears them.
 */
namespace ScaAppClient.ServiceClients.RiskReport.DTO;

public sealed class ExportRequestDto
{
    public Guid ScanId { get; set; }
    public string FileFormat { get; set; }
    public ExportParametersDto ExportParameters { get; set; }
}

public sealed class ExportParametersDto
{
    public bool ExcludePackages { get; set; } = true;
    public bool ExcludeVulnerabilities { get; set; } = true;
    public bool ExcludeLicenses { get; set; } = true;
}
