/*
 * Reply to the upload-link request; Url receives the zipped results by PUT.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO;

public class UploadResponse
{
    public string Url { get; set; }
}
