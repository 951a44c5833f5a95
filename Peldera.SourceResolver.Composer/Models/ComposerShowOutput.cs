/*
 * Deserialization target that maps the JSON "installed" array to a list of dependency nodes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models;

public class ComposerShowOutput
{
    [JsonProperty("installed")]
    public List<ComposerDependency> Dependencies { get; set; }
}
