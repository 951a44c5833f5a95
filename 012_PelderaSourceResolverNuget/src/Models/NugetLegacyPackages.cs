/*
 * XML-serialization shapes for a packages list: a root packages element holding repeated package
 * elements, each read from its id, version, targetFramework and developmentDependency attributes.
 */
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Nuget.Models;

[XmlRoot("packages")]
public sealed class NugetLegacyPackages
{
    [XmlElement("package")]
    public List<NugetLegacyPackage> Packages { get; set; } = new List<NugetLegacyPackage>();
}

public sealed class NugetLegacyPackage
{
    [XmlAttribute("id")]
    public string Name { get; set; }
    
    [XmlAttribute("version")]
    public string Version { get; set; }
    
    [XmlAttribute("targetFramework")]
    public string TargetFramework { get; set; }
    
    [XmlAttribute("developmentDependency")]
    public bool IsDevelopment { get; set; }
}
