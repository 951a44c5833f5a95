/*
 * XmlSerializer binding where each sibling profile element becomes one Profile, with no wrapping
 * list element.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Maven.Models;

[ExcludeFromCodeCoverage]
[PublicAPI]
public sealed class Profiles
{
    [XmlElement("profile")] public List<Profile> Profile { get; set; }
}
