/*
 * Maps a Maven plugin repository element for System.Xml.Serialization. Each property binds to the
 * child element named in its XmlElement attribute, and the snapshots element is read into a nested
 * Snapshots object.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Maven.Models;

[ExcludeFromCodeCoverage]
[PublicAPI]
public sealed class PluginRepository
{
    [XmlElement("id")] public string Id { get; set; }

    [XmlElement("name")] public string Name { get; set; }

    [XmlElement("url")] public string Url { get; set; }

    [XmlElement("layout")] public string Layout { get; set; }

    [XmlElement("snapshotPolicy")] public string SnapshotPolicy { get; set; }

    [XmlElement("snapshots")] public Snapshots Snapshots { get; set; }
}
