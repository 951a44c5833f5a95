/*
 * Request and response shapes for the scan service. ScanCreationRequest and ScanResponse carry the
 * scan start call, ScanStatusDto's Name is parsed into a status code, and ConfigValue holds the
 * options of each upload configuration entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ScaAppClient.ServiceClients.ScanService.DTO;

public class ConfigValue
{
    public bool IncludeSourceCode { get; set; }
}

public sealed class CreateScanDto
{
    public Guid ProjectId { get; set; }

    /// <summary>
    /// Newtonsoft writes ScanOrigin as its member name instead of its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public ScanOrigin ScanOrigin { get; set; }
}

public sealed class ScanCreationRequest
{
    public ScanProject Project { get; set; }
    public IDictionary<string, string> Tags { get; set; }
}

public sealed class ScanProject
{
    public string Id { get; set; }
    public string Type { get; set; }
    public CodeSource Handler { get; set; }
}

public sealed class CodeSource
{
    public string Url { get; set; }
}

public sealed class ScanResponse
{
    public Guid Id { get; set; }
}

public sealed class ScanStatusDto
{
    public string Name { get; set; }
    public string Message { get; set; }
}
