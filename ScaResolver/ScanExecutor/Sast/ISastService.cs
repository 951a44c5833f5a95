/*
 * Declares SAST operations: scanning a path and returning a string, and toggling exploitable-path
 * analysis for a project id.
 */
namespace ScaResolver.ScanExecutor.Sast
{
    public interface ISastService
    {
        Task<string> ScanSastScanAsync(SastScanArguments arguments, string scanPath, Guid scaProjectId = default);

        Task ToggleExploitablePath(Guid scaProjectId, bool enableExploitablePath);
    }
}
