/*
 * Carries the exclude, user exclude and include patterns for folder analysis, each starting as a
 * new empty pattern rather than null.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    public sealed class FolderAnalyzerParameters
    {
        public ScanFilePattern ExcludePattern { get; set; } = new ScanFilePattern();
        public ScanFilePattern UserExcludePattern { get; set; } = new ScanFilePattern();
        public ScanFilePattern IncludePattern { get; set; } = new ScanFilePattern();
    }
}
