/*
 * Helpers that flatten syft artifact data into plain strings.
 */
using Newtonsoft.Json.Linq;

namespace ImageResolver.Domain.Syft;

public static class SyftExtractor
{
    /// <summary>
    /// Object licenses give their "value" field and string licenses their text; empty ones are
    /// dropped and repeats are removed.
    /// </summary>
    public static List<string> ExtractLicenses(SyftArtifact artifact) =>
        artifact.Licenses
            .Select(license => license.Type == JTokenType.Object ? license.Value<string>("value") : license.ToString())
            .Where(license => !string.IsNullOrEmpty(license))
            .Distinct()
            .ToList();

    public static List<string> ExtractLayers(IEnumerable<SyftLocation> locations) =>
        locations.Where(location => !string.IsNullOrEmpty(location.LayerId))
                 .Select(location => RemoveSha256(location.LayerId))
                 .Distinct()
                 .ToList();

    /// <summary>
    /// Keeps the part after the last colon: "sha256:abc" gives "abc", a digest without a colon is
    /// returned whole, and null stays null.
    /// </summary>
    public static string RemoveSha256(string digest) => digest?.Split(':').Last();
}
