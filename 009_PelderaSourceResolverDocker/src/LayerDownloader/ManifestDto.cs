/*
 * Maps a manifest's "fsLayers" JSON array onto Layers for Newtonsoft.Json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.LayerDownloader;

internal sealed class ManifestDto
{
    [JsonProperty("fsLayers")]
    public IEnumerable<LayerDto> Layers { get; set; }
}
