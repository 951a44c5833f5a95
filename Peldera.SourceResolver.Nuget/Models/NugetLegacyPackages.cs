/*
 * Maps a packages.config style XML document: a packages root holding package elements, each read
 * through a hand-written IXmlSerializable. ReadXml tries a few casings of each attribute and
 * applies defaults when they are absent. WriteXml emits the same four attributes under fixed
 * names.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Nuget.Models;

[XmlRoot("packages")]
public sealed class NugetLegacyPackages
{
    /// <summary>
    /// Each &lt;package&gt; child is deserialized through NugetLegacyPackage.ReadXml, because that
    /// class implements IXmlSerializable.
    /// </summary>
    [XmlElement("package")]
    public List<NugetLegacyPackage> Packages { get; set; } = null!;    
}

public class NugetLegacyPackage : IXmlSerializable
{
     public string Name { get; set; } = string.Empty;
     public string Version { get; set; } = "latest";
     public string? TargetFramework { get; set; }
     public bool IsDevelopment { get; set; } = false;


     public XmlSchema? GetSchema() => null;

     public void WriteXml(XmlWriter writer)
     {
         writer.WriteAttributeString("id", Name);
         writer.WriteAttributeString("version", Version);
         writer.WriteAttributeString("targetFramework", TargetFramework);
         // IsDevelopment.ToString() writes "True" or "False", which bool.Parse in ReadXml reads
         // back.
         writer.WriteAttributeString("developmentDependency", IsDevelopment.ToString());
     }

     public void ReadXml(XmlReader reader)
     {
         reader.MoveToContent();

         // Case-insensitive attribute reading
         Name = reader.GetAttribute("id") ?? reader.GetAttribute("Id") ?? reader.GetAttribute("ID");
         // Only the listed casings are tried. Any other spelling, such as "VerSion", falls back to
         // "latest".
         Version = reader.GetAttribute("version") ?? reader.GetAttribute("Version") ?? reader.GetAttribute("VERSION") ?? "latest";
         TargetFramework = reader.GetAttribute("targetFramework") ?? reader.GetAttribute("TargetFramework") ?? reader.GetAttribute("targetframework") ?? reader.GetAttribute("TARGETFRAMEWORK");

         // Check for optional "developmentDependency" (case-insensitive)
         var devDepValue = reader.GetAttribute("developmentDependency")
                           ?? reader.GetAttribute("DevelopmentDependency")
                           ?? reader.GetAttribute("developmentdependency")
                           ?? reader.GetAttribute("DEVELOPMENTDEPENDENCY");

         // bool.Parse accepts "true" or "false" in any case. Any other text throws a
         // FormatException, which aborts deserialization.
         if (devDepValue != null)
         {
             IsDevelopment = bool.Parse(devDepValue);
         }

         // IsEmptyElement must be captured before ReadStartElement moves past the start tag. An
         // empty <package/> has no end tag to consume, while a non-empty element is closed by
         // ReadEndElement straight after its start tag.
         bool isEmptyElement = reader.IsEmptyElement;
         reader.ReadStartElement();

         // Move to the end element if it exists
         if (!isEmptyElement)
         {
             reader.ReadEndElement();
         }
     }
}
