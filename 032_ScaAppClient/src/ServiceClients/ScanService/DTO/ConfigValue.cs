/*
 * Upload option; ScanRunnerClient always sends IncludeSourceCode as false.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public class ConfigValue
    {
        public bool IncludeSourceCode { get; set; }
    }
}
