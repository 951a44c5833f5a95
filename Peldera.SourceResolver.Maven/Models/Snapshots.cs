/*
 * Binds the enabled child of a snapshots element as raw text, without converting it to bool.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Maven.Models;

[ExcludeFromCodeCoverage]
[PublicAPI]
public sealed class Snapshots
{
    [XmlElement("enabled")] public string Enabled { get; set; }
}
