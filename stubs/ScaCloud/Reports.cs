// Part of the ScaCloud stand-in (see Program.cs): the exported scan report in the formats it can write.

using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace ScaCloud;

public static class Reports
{
    /// <summary>The report file for a fileFormat, or null when the stand-in can't write that format.</summary>
    public static byte[] Create(string fileFormat, Scan scan, string projectName, bool packages, bool vulnerabilities, bool licenses)
    {
        var analysis = scan.Analysis;
        var packageRows = analysis.Packages.Select(p => new Dictionary<string, object>
        {
            ["Name"] = p.Name, ["Version"] = p.Version, ["IsDirect"] = p.IsDirect, ["ManifestFile"] = p.ManifestFile,
            ["Licenses"] = p.License ?? "", ["VulnerabilityCount"] = p.Vulnerabilities.Count
        }).ToList();
        var vulnerabilityRows = analysis.Vulnerabilities.Select(v => new Dictionary<string, object>
        {
            ["Id"] = v.Id, ["PackageName"] = v.Package, ["PackageVersion"] = v.Version, ["Severity"] = v.Severity.ToString()
        }).ToList();
        var licenseRows = analysis.Packages.Where(p => p.License != null).Select(p => new Dictionary<string, object>
        {
            ["Name"] = p.License, ["PackageName"] = p.Name, ["PackageVersion"] = p.Version, ["RiskLevel"] = p.LegalRisk?.ToString() ?? "None"
        }).ToList();

        var sections = new Dictionary<string, List<Dictionary<string, object>>>();
        if (packages) sections["Packages"] = packageRows;
        if (vulnerabilities) sections["Vulnerabilities"] = vulnerabilityRows;
        if (licenses) sections["Licenses"] = licenseRows;

        switch (fileFormat)
        {
            case "ScanReportJson":
                var report = new Dictionary<string, object>
                {
                    ["ScanId"] = scan.Id, ["ProjectId"] = scan.ProjectId, ["ProjectName"] = projectName,
                    ["CreatedOn"] = scan.CreatedOn, ["RiskReportSummary"] = analysis.Summary()
                };
                foreach (var (name, rows) in sections) report[name] = rows;
                return JsonSerializer.SerializeToUtf8Bytes(report, new JsonSerializerOptions { WriteIndented = true });

            case "ScanReportXml":
                var xml = new XElement("ScanReport", new XAttribute("ScanId", scan.Id), new XAttribute("ProjectName", projectName),
                    sections.Select(s => new XElement(s.Key, s.Value.Select(row => new XElement(s.Key.TrimEnd('s'),
                        row.Select(c => new XAttribute(c.Key, c.Value ?? "")))))));
                return Encoding.UTF8.GetBytes(xml.ToString());

            case "ScanReportCsv":
                using (var zip = new MemoryStream())
                {
                    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
                    {
                        foreach (var (name, rows) in sections)
                        {
                            using var writer = new StreamWriter(archive.CreateEntry(name.ToLowerInvariant() + ".csv").Open());
                            var columns = rows.FirstOrDefault()?.Keys.ToList() ?? new List<string>();
                            writer.WriteLine(string.Join(",", columns));
                            foreach (var row in rows) writer.WriteLine(string.Join(",", columns.Select(c => Csv(row[c]))));
                        }
                    }

                    return zip.ToArray();
                }

            default:
                return null;
        }
    }

    private static string Csv(object value)
    {
        var text = value?.ToString() ?? "";
        return text.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
