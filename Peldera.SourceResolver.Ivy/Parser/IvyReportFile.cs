/*
 * Maps an Ivy XML report onto classes for XmlSerializer. The ivy-report root holds the project's
 * info and a list of dependency modules; each module lists its revisions, and each revision lists
 * its licenses and callers. Every attribute is an optional string, and a missing element or
 * attribute stays null.
 */
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Ivy.Parser;

[XmlRoot("ivy-report")]
public sealed class IvyReportFile
{
    [XmlElement("info")] public InfoIvyReport? Info { get; set; }
    
    [XmlElement("dependencies")] public DependenciesIvyReport? Dependencies { get; set; }
}

public sealed class InfoIvyReport
{
    [XmlAttribute("organisation")] public string? Organisation { get; set; }
    
    [XmlAttribute("module")] public string? Module { get; set; }
    
    [XmlAttribute("revision")] public string? Revision { get; set; }
}

public sealed class DependenciesIvyReport
{
    [XmlElement("module")] public ModuleIvyReport[]? Modules { get; set; }
}

public sealed class ModuleIvyReport
{
    [XmlAttribute("organisation")] public string? Organisation { get; set; }
    
    [XmlAttribute("name")] public string? Name { get; set; }

    [XmlElement("revision")]
    public RevisionIvyReport[]? Revisions { get; set; }
}

public sealed class RevisionIvyReport
{
    [XmlAttribute("name")] public string? Name { get; set; }
    /// <summary>
    /// The parser skips a revision whenever this attribute is present, whatever its value.
    /// </summary>
    [XmlAttribute("evicted")] public string? Evicted { get; set; }

    [XmlAttribute("conf")] public string? Configuration { get; set; }
    
    [XmlAttribute("position")] public string? Position { get; set; }

    [XmlElement("license")]
    public LicenseIvyReport[]? Licenses { get; set; }

    [XmlElement("caller")]
    public CallerIvyReport[]? Callers { get; set; }
}

public sealed class LicenseIvyReport
{
    [XmlAttribute("name")] public string? Name { get; set; }
    
    [XmlAttribute("url")] public string? Url { get; set; }
}

public sealed class CallerIvyReport
{
    [XmlAttribute("organisation")] public string? Organisation { get; set; }
    
    [XmlAttribute("name")] public string? Name { get; set; }
    
    [XmlAttribute("conf")] public string? Configuration { get; set; }
    
    /// <summary>
    /// The parser uses this as the caller's own version when keying caller nodes.
    /// </summary>
    [XmlAttribute("callerrev")] public string? CallerRevision { get; set; }
}
