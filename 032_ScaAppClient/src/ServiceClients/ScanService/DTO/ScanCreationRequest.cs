/*
 * Body for the scans endpoint: the project id, type "upload", and a handler whose Url is the
 * upload link.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO;

public sealed class ScanCreationRequest
{
    public ScanProject Project { get; set; }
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
