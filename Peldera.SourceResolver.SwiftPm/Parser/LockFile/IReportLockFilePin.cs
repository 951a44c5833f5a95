/*
 * Properties shared by the V2 and V3 lock file pins: identity, location, state and a
 * direct-dependency flag.
 */
namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile
{
    public interface IReportLockFilePin
    {
        string? Package { get; set; }
        string? RepositoryUrl { get; set; }
        ReportLockFileState? State { get; set; }
        bool IsDirect { get; set; }
    }
}
