/*
 * XML shape of one dependency for a generated pom.xml. A blank version is stored as null, and
 * Exclusions stays null until AddExclusions is called, so such dependencies get no version or
 * exclusions element.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates.FallbackToMaven.Dtos;

[ExcludeFromCodeCoverage]
public sealed class MavenDependency
{
    [XmlElement("groupId")]
    public string GroupId { get; init; }
    
    [XmlElement("artifactId")]
    public string ArtifactId { get; init; }
    
    [XmlElement("version")]
    [DefaultValue(null)]
    public string? Version { get; init; }
    
    [XmlArray("exclusions")]
    [XmlArrayItem("exclusion")]
    [DefaultValue(null)]
    public List<MavenDependencyExclusion>? Exclusions { get; private set; }
    
    public MavenDependency(string groupId, string artifactId, string? version)
    {
        GroupId = groupId;
        ArtifactId = artifactId;
        Version = String.IsNullOrWhiteSpace(version) ? null : version;
        Exclusions = null;
    }
    
    /// <summary>
    /// Parameterless constructor for XmlSerializer; its empty version becomes null.
    /// </summary>
    public MavenDependency() : this(string.Empty, string.Empty, string.Empty) { }

    public override string ToString()
    {
        // Example: group "g", artifact "a", version "1" gives "g:a:1"; with no version it gives
        // "g:a".
        return $"{GroupId}:{ArtifactId}{(string.IsNullOrEmpty(Version) ? "" : $":{Version}")}";
    }
    
    public void AddExclusions(IEnumerable<MavenDependencyExclusion> exclusions)
    {
        // Creates the list on first use, so repeated calls append.
        Exclusions ??= new List<MavenDependencyExclusion>();
        Exclusions.AddRange(exclusions);
    }
}
