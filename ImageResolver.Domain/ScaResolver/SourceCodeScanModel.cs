/*
 * Carries one scan's ids, folder, user-given images and the files chosen for analysis.
 */
using ImageResolver.Domain.Models;

namespace ImageResolver.Domain.ScaResolver;

public class SourceCodeScanModel
{
    public Guid ScanId { get; set; }
    public string TenantId { get; set; }
    public string ProjectFolderPath { get; set; }
    public IEnumerable<string> Images { get; set; }
    public InputFilesToScan InputFilesToScan { get; set; } = new();

    /// <summary>
    /// A null Images list prints as nothing after "Images: " instead of throwing.
    /// </summary>
    public override string ToString() =>
        $"ScanId: {ScanId}, TenantId: {TenantId}, ProjectFolderPath: {ProjectFolderPath}, Images: {string.Join(',', Images ?? Enumerable.Empty<string>())}";
}
