/*
 * Builds a small file-based Maven repository for the JVM resolver tests, writing a pom and a jar
 * for each artifact in Maven's folder layout.
 */
using ScaResolver.Tests.Resolvers;

namespace ScaResolver.Tests.JvmResolvers;

internal static class MavenRepository
{
    /// <summary>
    /// A Maven repository folder (file://) beside the project with com.example:liba:1.0 → libb:2.0 and com.example:testlib:3.0.
    /// </summary>
    public static string WriteMavenRepository(this ResolverScan scan)
    {
        WriteArtifact(scan, "liba", "1.0",
            "<dependencies><dependency><groupId>com.example</groupId><artifactId>libb</artifactId><version>2.0</version></dependency></dependencies>");
        WriteArtifact(scan, "libb", "2.0", string.Empty);
        WriteArtifact(scan, "testlib", "3.0", string.Empty);
        // Matches the "../repo" prefix WriteArtifact uses, which lands in scan.Root when the
        // project folder sits directly under it.
        return Path.Combine(scan.Root, "repo");
    }

    private static void WriteArtifact(ResolverScan scan, string artifactId, string version, string dependencies)
    {
        // Maven layout: group path, artifact, version, then artifact-version.pom; for liba that is
        // com/example/liba/1.0/liba-1.0.pom.
        var pom = scan.Write($"../repo/com/example/{artifactId}/{version}/{artifactId}-{version}.pom",
            $"<project><modelVersion>4.0.0</modelVersion><groupId>com.example</groupId><artifactId>{artifactId}</artifactId><version>{version}</version>{dependencies}</project>");
        // The jar beside the pom is a zip holding only an empty manifest entry.
        using var jar = System.IO.Compression.ZipFile.Open(Path.ChangeExtension(pom, ".jar"), System.IO.Compression.ZipArchiveMode.Create);
        jar.CreateEntry("META-INF/MANIFEST.MF");
    }
}
