/*
 * XmlSerializer binding for one profile element that maps its id, activation, repositories,
 * properties and pluginRepositories children by element name. An absent child leaves its property
 * null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Maven.Models;

[ExcludeFromCodeCoverage]
[PublicAPI]
public sealed class Profile
{
    [XmlElement("id")] public string Id { get; set; }

    [XmlElement("activation")] public Activation Activation { get; set; }

    [XmlElement("repositories")] public Repositories Repositories { get; set; }

    [XmlElement("properties")] public Properties Properties { get; set; }

    [XmlElement("pluginRepositories")] public PluginRepositories PluginRepositories { get; set; }
}
