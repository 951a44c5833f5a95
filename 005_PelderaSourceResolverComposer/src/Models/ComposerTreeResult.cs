/*
 * Same installed wrapper, but its list starts empty instead of null.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models;

public class ComposerTreeResult
{
    [JsonProperty("installed")]
    public List<ComposerDependency> Dependencies { get; set; } = new();
}
