/*
 * Root "project" element of a generated pom.xml, with fixed defaults for model version, group,
 * packaging and version. Only the artifact ID and the dependency list change per module.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates.FallbackToMaven.Dtos;

[ExcludeFromCodeCoverage]
[XmlRoot("project", Namespace = "http://maven.apache.org/POM/4.0.0")]
public class MavenProject
{
    [XmlElement("modelVersion")]
    public string ModelVersion { get; init; } = "4.0.0";
    
    [XmlElement("groupId")]
    public string GroupId { get; init; } = "org.fall.back";
    
    [XmlElement("artifactId")]
    public string ArtifactId { get; init; }
    
    [XmlElement("packaging")]
    public string Packaging { get; init; } = "pom";
    
    [XmlElement("version")]
    public string Version { get; init; } = "1.0.0";

    [XmlArray("dependencies")]
    [XmlArrayItem("dependency")]
    public List<MavenDependency> Dependencies { get; init; }

    public MavenProject(string artifactId)
    {
        ArtifactId = artifactId;
        Dependencies = new List<MavenDependency>();
    }
    
    /// <summary>
    /// Parameterless constructor for XmlSerializer; it leaves an empty artifact ID and an empty
    /// list.
    /// </summary>
    public MavenProject() : this(string.Empty) { }
}
