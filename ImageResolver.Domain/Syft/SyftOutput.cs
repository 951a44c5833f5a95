/*
 * A Newtonsoft.Json model for reading syft's JSON report. Properties without an attribute bind by
 * name, ignoring case, and the attributes cover keys whose name or casing differs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImageResolver.Domain.Syft;

/// <summary>The parts of syft's JSON output (`syft IMAGE -o json`) that are read.</summary>
public class SyftOutput
{
    public List<SyftArtifact> Artifacts { get; set; } = new();
    public SyftSource Source { get; set; }
    public SyftDistro Distro { get; set; }
}

public class SyftArtifact
{
    /// <summary>
    /// The artifact's "id" key lands in Identifier.
    /// </summary>
    [JsonProperty("id")]
    public string Identifier { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public string Type { get; set; }
    public string Purl { get; set; }
    public List<SyftLocation> Locations { get; set; } = new();

    /// <summary>Plain strings in older syft versions, objects with a "value" in newer ones.</summary>
    public List<JToken> Licenses { get; set; } = new();
    public SyftMetadata Metadata { get; set; }
}

public class SyftMetadata
{
    /// <summary>
    /// Typed as object so that any JSON shape syft writes here can be held.
    /// </summary>
    public object Source { get; set; }
    public string SourceVersion { get; set; }
    public SyftPomProperties PomProperties { get; set; }
}

public class SyftPomProperties
{
    public string GroupId { get; set; }
    public string ArtifactId { get; set; }
}

public class SyftLocation
{
    /// <summary>
    /// Syft writes layerID with a capital ID; ExtractLayers strips the "sha256:" style prefix from
    /// it.
    /// </summary>
    [JsonProperty("layerID")]
    public string LayerId { get; set; }
}

public class SyftSource
{
    public SyftTarget Target { get; set; }
}

public class SyftTarget
{
    [JsonProperty("imageID")]
    public string ImageId { get; set; }
    public List<Layer> Layers { get; set; } = new();
}

public class Layer
{
    public string Digest { get; set; }
}

public class SyftDistro
{
    public string Id { get; set; }

    [JsonProperty("versionID")]
    public string VersionId { get; set; }

    /// <summary>
    /// Neither read from nor written to JSON. Id "debian" with VersionId "12" gives "debian:12", a
    /// missing Id gives null, and an Id without a version gives "debian:".
    /// </summary>
    [JsonIgnore]
    public string Distribution => string.IsNullOrEmpty(Id) ? null : $"{Id}:{VersionId}";
}
