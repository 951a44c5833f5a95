/*
 * Maps a packages XML root whose repeated package elements deserialize into the Packages list
 * through XmlSerializer.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Nuget.Models
{
    [XmlRoot("packages")]
    public sealed class NugetLegacyPackages
    {
        [XmlElement("package")]
        public List<NugetLegacyPackage> Packages { get; set; } = new List<NugetLegacyPackage>();
    }
}
