/*
 * Same pin mapping as V2, plus the kind key bound to Kind, which is not part of
 * IReportLockFilePin. Identity, location and state map through Newtonsoft.Json attributes, and
 * IsDirect has none.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile
{
    public sealed class ReportLockFilePinV3 : IReportLockFilePin
    {
        [JsonProperty(PropertyName = "identity")]
        public string? Package { get; set; }
        
        [JsonProperty(PropertyName = "kind")]
        public string? Kind { get; set; }

        [JsonProperty(PropertyName = "location")]
        public string? RepositoryUrl { get; set; }

        [JsonProperty(PropertyName = "state")]
        public ReportLockFileState? State { get; set; }
        public bool IsDirect { get; set; }
    }
}
