/*
 * XML shape of one exclusion inside a dependency's exclusions element; it holds only group and
 * artifact.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates.FallbackToMaven.Dtos;

[ExcludeFromCodeCoverage]
public sealed class MavenDependencyExclusion
{
    [XmlElement("groupId")]
    public string GroupId { get; init; }
    
    [XmlElement("artifactId")]
    public string ArtifactId { get; init; }
    
    public MavenDependencyExclusion(string groupId, string artifactId)
    {
        GroupId = groupId;
        ArtifactId = artifactId;
    }
    
    /// <summary>
    /// Parameterless constructor for XmlSerializer.
    /// </summary>
    public MavenDependencyExclusion() : this(string.Empty, string.Empty) { }

    public override string ToString()
    {
        return $"{GroupId}:{ArtifactId}";
    }
}
