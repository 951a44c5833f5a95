/*
 * Pin shape for the default-version lock file, mapping camel-case JSON keys. IsDirect carries no
 * JSON attribute; the parser sets it to true after reading.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile;

public sealed class ReportLockFilePinV1 : IReportLockFilePin
{
    [JsonProperty(PropertyName = "package")]
    public string Package { get; set; }

    [JsonProperty(PropertyName = "repositoryURL")]
    public string RepositoryUrl { get; set; }

    [JsonProperty(PropertyName = "state")]
    public ReportLockFileState State { get; set; }

    public bool IsDirect { get; set; }
}
