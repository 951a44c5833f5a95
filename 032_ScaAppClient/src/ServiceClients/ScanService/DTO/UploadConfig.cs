/*
 * One upload config entry: a type string plus its options.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO;

public class UploadConfig
{
    public string Type { get; set; }
    public ConfigValue Value { get; set; }
}
