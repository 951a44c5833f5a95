/*
 * Binds a properties element; XmlSerializer reads only tomcatPath and skips other children.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Maven.Models;

[ExcludeFromCodeCoverage]
[PublicAPI]
public sealed class Properties
{
    [XmlElement("tomcatPath")] public string TomcatPath { get; set; }
}
