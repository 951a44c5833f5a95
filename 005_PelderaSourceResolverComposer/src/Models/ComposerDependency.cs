/*
 * A package node read from Composer JSON output, whose nested requires list lets one node carry
 * its whole subtree.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models;

public sealed class ComposerDependency
{
    public string Name { get; set; }
    public string? Version { get; set; }
    public string? Description { get; set; }

    [JsonProperty("requires")]
    public List<ComposerDependency> Dependencies { get; set; } = new();
}
