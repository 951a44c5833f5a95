/*
 * Holds SAST credentials, project, server and result path; only SastUserName stays settable after
 * construction.
 */
namespace ScaResolver;

public class SastScanArguments
{
    public string SastUserName { get; set; }

    public string SastPassword { get; init; }

    public string SastProjectId { get; init; }

    public string SastProjectName { get; init; }

    public string SastServer { get; init; }

    public string SastResultPath { get; init; }
}
