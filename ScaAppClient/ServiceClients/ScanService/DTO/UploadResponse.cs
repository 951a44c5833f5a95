/*
 * Upload link response; Url is the target of the archive PUT.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO;

public class UploadResponse
{
    public string Url { get; set; }
}
