/*
 * Holds exclude, user exclude and include pattern sets for folder analysis, all empty by default.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public sealed class FolderAnalyzerParameters
{
    public ScanFilePattern ExcludePattern { get; set; } = new();

    public ScanFilePattern UserExcludePattern { get; set; } = new();

    public ScanFilePattern IncludePattern { get; set; } = new();
}
