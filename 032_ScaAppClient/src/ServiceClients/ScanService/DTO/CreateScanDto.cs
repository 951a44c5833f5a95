/*
 * Scan creation payload; StringEnumConverter serializes ScanOrigin as its enum name, not its
 * number.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public sealed class CreateScanDto
    {
        public Guid ProjectId { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ScanOrigin ScanOrigin { get; set; }
    }
}
