/*
 * A recursive package node read with Newtonsoft.Json, whose child nodes come from the JSON
 * "requires" array.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models;

public sealed class ComposerDependency
{
    public string Name { get; set; }
    public string Version { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// Starts as an empty list, so a node whose JSON has no "requires" key still has a non-null
    /// child list.
    /// </summary>
    [JsonProperty("requires")]
    public List<ComposerDependency> Dependencies { get; set; } = new();
}
