/*
 * Holds a name/value pair read through XML serialization from the "name" and "value" child
 * elements.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Maven.Models;

[ExcludeFromCodeCoverage]
[PublicAPI]
public sealed class Property
{
    [XmlElement("name")] public string Name { get; set; }

    [XmlElement("value")] public string Value { get; set; }
}
