/*
 * Request body listing the scan types that the upload link is requested for.
 */
using System.Collections.Generic;

namespace ScaAppClient.ServiceClients.ScanService.DTO;

public class UploadLinkRequest
{
    public IEnumerable<UploadConfig> Config { get; set; }
}
