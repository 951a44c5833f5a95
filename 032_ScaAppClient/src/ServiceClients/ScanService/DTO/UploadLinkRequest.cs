/*
 * Request body asking for an upload link, built from config entries.
 */
using System.Collections.Generic;

namespace ScaAppClient.ServiceClients.ScanService.DTO;

public class UploadLinkRequest
{
    public IEnumerable<UploadConfig> Config { get; set; }
}
