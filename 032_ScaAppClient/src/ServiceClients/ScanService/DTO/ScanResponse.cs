/*
 * Reply to scan creation; Id becomes the scan id that is polled.
 */
using System;

namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public sealed class ScanResponse
    {
        public Guid Id { get; set; }
    }
}
