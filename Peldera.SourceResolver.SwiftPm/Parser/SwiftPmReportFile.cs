/*
 * One node of the dependency report tree, with its own dependencies nested recursively. The parser
 * reads it with case-insensitive property-name matching.
 */
using System.Runtime.Serialization;

namespace Peldera.SourceResolver.SwiftPm.Parser;

public sealed class SwiftPmReportFile
{
    [DataMember(Name = "name")]
    public string Name { get; set; }

    [DataMember(Name = "url")]
    public string Url { get; set; }

    [DataMember(Name = "version")]
    public string Version { get; set; }

    [DataMember(Name = "path")]
    public string Path { get; set; }

    [DataMember(Name = "dependencies")]
    public SwiftPmReportFile[] Dependencies { get; set; }

    public bool IsDirect { get; set; }
}
