/*
 * One package entry of a lock file report: its name, repository URL and pinned State, each tagged
 * with a serialized key name.
 */
using System.Runtime.Serialization;

namespace Peldera.SourceResolver.SwiftPm.Parser;

public sealed class SwiftPmReportLockFile
{
    [DataMember(Name = "package")]
    public string Package { get; set; }

    [DataMember(Name = "repositoryURL")]
    public string RepositoryUrl { get; set; }

    [DataMember(Name = "state")]
    public State State { get; set; }

    public bool IsDirect { get; set; }

}
