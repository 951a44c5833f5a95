/*
 * Scan status payload holding a name and a message text.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public sealed class ScanStatusDto
    {
        public string Name { get; set; }
        public string Message { get; set; }
    }
}
