/*
 * Holds the package list read from a JSON "installed" array; stays null if the key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models
{
    public class ComposerListResult
    {
        [JsonProperty("installed")]
        public List<ComposerDependency> Dependencies { get; set; }
    }
}
