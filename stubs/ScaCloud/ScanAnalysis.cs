// Part of the ScaCloud stand-in (see Program.cs): reads an uploaded scan zip and matches its packages with the advisories.

using System.IO.Compression;
using System.Text.Json.Nodes;

namespace ScaCloud;

public enum Severity { None, Low, Medium, High, Critical }

public sealed record Advisory(string Id, string Package, string Version, Severity Severity, string License);

public sealed record Package(string Name, string Version, bool IsDirect, string ManifestFile, string License,
    IReadOnlyList<Advisory> Vulnerabilities, Severity? LegalRisk);

public sealed class AdvisoryDatabase
{
    public List<Advisory> Advisories { get; } = new();
    public Dictionary<string, Severity> RiskyLicenses { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static AdvisoryDatabase Load(string file)
    {
        var db = new AdvisoryDatabase();
        var root = JsonNode.Parse(File.ReadAllText(file));
        foreach (var row in root.Items("advisories"))
        {
            db.Advisories.Add(new Advisory(row.Str("id"), row.Str("package"), row.Str("version"),
                Enum.TryParse<Severity>(row.Str("severity"), true, out var s) ? s : Severity.None, row.Str("license")));
        }

        if (root.Prop("riskyLicenses") is JsonObject risky)
        {
            foreach (var (license, severity) in risky)
            {
                db.RiskyLicenses[license] = Enum.Parse<Severity>(severity!.GetValue<string>(), true);
            }
        }

        return db;
    }

    public IEnumerable<Advisory> For(string name, string version) => Advisories.Where(a =>
        string.Equals(a.Package, name, StringComparison.OrdinalIgnoreCase) && a.Version == version);
}

/// <summary>What the cloud learns from one uploaded zip: its packages, their findings and the resolution warnings.</summary>
public sealed class ScanAnalysis
{
    private static readonly string[] FailureWords = { "Fail", "Invalid", "NotInstalled", "Inaccessible" };

    public List<Package> Packages { get; } = new();
    public List<(string Cve, Severity Severity)> ContainerVulnerabilities { get; } = new();
    public List<(string WarningCode, List<string> AffectedFiles)> Warnings { get; } = new();

    public IEnumerable<Advisory> Vulnerabilities => Packages.SelectMany(p => p.Vulnerabilities);

    /// <summary>Null when the zip holds no readable resolver result (the scan then fails).</summary>
    public static ScanAnalysis Analyze(byte[] zip, AdvisoryDatabase db)
    {
        JsonNode result = null, containers = null;
        var analysis = new ScanAnalysis();
        try
        {
            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                switch (entry.FullName)
                {
                    case ".cxsca-results.json": result = ReadJson(entry); break;
                    case ".cxsca-container-results.json": containers = ReadJson(entry); break;
                }
            }
        }
        catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException)
        {
            return null;
        }

        if (result == null) return null;

        foreach (var resolution in result.Items("DependencyResolutionResults"))
        {
            var file = resolution.Str("PackageManagerFile");
            var status = resolution.Str("DependencyResolverStatus") ?? "";
            if (FailureWords.Any(status.Contains))
            {
                analysis.Warnings.Add((status, new List<string> { file }));
            }

            foreach (var dependency in resolution.Items("Dependencies"))
            {
                var id = dependency.Prop("Id");
                var (name, version) = (id.Str("Name"), id.Str("Version"));
                if (name == null || analysis.Packages.Any(p => p.Name == name && p.Version == version)) continue;
                var advisories = db.For(name, version).ToList();
                var license = advisories.Select(a => a.License).FirstOrDefault(l => l != null);
                analysis.Packages.Add(new Package(name, version, dependency.Bool("IsDirect"), file, license,
                    advisories.Where(a => a.Id != null).ToList(),
                    license != null && db.RiskyLicenses.TryGetValue(license, out var risk) ? risk : null));
            }
        }

        foreach (var package in containers?.Items("ContainerPackages") ?? Enumerable.Empty<JsonNode>())
        {
            analysis.ContainerVulnerabilities.AddRange(db.For(package.Str("Name"), package.Str("Version"))
                .Where(a => a.Id != null).Select(a => (a.Id, a.Severity)));
        }

        return analysis;
    }

    private static JsonNode ReadJson(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return JsonNode.Parse(stream);
    }

    /// <summary>The GraphQL <c>summary</c> of a scan.</summary>
    public object Summary()
    {
        int Count(Severity s) => Vulnerabilities.Count(v => v.Severity == s);
        var vulnerable = Packages.Where(p => p.Vulnerabilities.Count > 0).ToList();
        int Worst(Severity s) => vulnerable.Count(p => p.Vulnerabilities.Max(v => v.Severity) == s);
        var legal = Packages.Where(p => p.LegalRisk != null).ToList();
        int Legal(Severity s) => legal.Count(p => p.LegalRisk == s);

        return new
        {
            criticalVulnerabilityCount = Count(Severity.Critical),
            highVulnerabilityCount = Count(Severity.High),
            mediumVulnerabilityCount = Count(Severity.Medium),
            lowVulnerabilityCount = Count(Severity.Low),
            noneVulnerabilityCount = Count(Severity.None),
            totalPackages = Packages.Count,
            directPackages = Packages.Count(p => p.IsDirect),
            riskScore = Vulnerabilities.Select(v => RiskScore(v.Severity)).DefaultIfEmpty(0).Max(),
            totalOutdatedPackages = 0,
            vulnerablePackages = vulnerable.Count,
            criticalVulnerablePackages = Worst(Severity.Critical),
            highVulnerablePackages = Worst(Severity.High),
            mediumVulnerablePackages = Worst(Severity.Medium),
            lowVulnerablePackages = Worst(Severity.Low),
            noneVulnerablePackages = Worst(Severity.None),
            totalPackagesWithLegalRisk = legal.Count,
            legalRisksCount = new
            {
                critical = Legal(Severity.Critical), high = Legal(Severity.High), medium = Legal(Severity.Medium),
                low = Legal(Severity.Low), none = Legal(Severity.None)
            }
        };
    }

    private static double RiskScore(Severity severity) => severity switch
    {
        Severity.Critical => 10, Severity.High => 8, Severity.Medium => 5, Severity.Low => 2, _ => 0
    };

    /// <summary>The one configured policy: break the build on a vulnerability of the given severity or worse.</summary>
    public object[] EvaluatePolicy(Severity breakBuildSeverity)
    {
        var violated = Vulnerabilities.Any(v => v.Severity >= breakBuildSeverity);
        return new object[]
        {
            new
            {
                id = new Guid("5ca0c10d-0000-4000-8000-000000000001"),
                name = $"Break build on {breakBuildSeverity} vulnerabilities",
                description = $"Fails the build when a package has a vulnerability of severity {breakBuildSeverity} or higher",
                isViolated = violated,
                rules = new[]
                {
                    new { id = new Guid("5ca0c10d-0000-4000-8000-000000000002"), name = $"Severity >= {breakBuildSeverity}", isViolated = violated }
                },
                actions = new { breakBuild = true }
            }
        };
    }
}
