/*
 * One upload configuration entry: a scan type name and its options.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO;

public class UploadConfig
{
    public string Type { get; set; }
    public ConfigValue Value { get; set; }
}
