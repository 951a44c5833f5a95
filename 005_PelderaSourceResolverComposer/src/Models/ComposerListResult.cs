/*
 * Wraps the installed array of Composer list output for deserialization.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models;

public class ComposerListResult
{
    [JsonProperty("installed")]
    public List<ComposerDependency> Dependencies { get; set; }
}
