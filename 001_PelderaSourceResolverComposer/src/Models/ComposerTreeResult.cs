/*
 * Reads the same "installed" array, but starts as an empty list, so a missing key leaves it empty
 * rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models
{
    public class ComposerTreeResult
    {
        [JsonProperty("installed")]
        public List<ComposerDependency> Dependencies { get; set; } = new List<ComposerDependency>();
    }
}
