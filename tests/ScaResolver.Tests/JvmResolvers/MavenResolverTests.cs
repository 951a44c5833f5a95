/*
 * Runs the Maven resolver module through a ResolverScan with settings that keep mvn on local
 * repositories. It checks the tree from a pom: direct and transitive flags, test scope as
 * development, libb as liba's child, and no dependency_tree.txt left behind. A pom that is not
 * well-formed XML gives InvalidFile and no dependencies.
 */
using Peldera.SourceResolver.Maven;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.JvmResolvers;

public sealed class MavenResolverTests
{
    /// <summary>
    /// Project settings the analyzer finds in the legacy configuration folder: a local repository, and Debian's
    /// Maven repository (the dependency plugin) mirrored for every remote one, so mvn runs offline.
    /// </summary>
    private static void WriteSettings(ResolverScan scan, string repository) =>
        scan.Write(".cxsca.configurations/settings.xml",
            $"<settings><localRepository>{repository}</localRepository><mirrors><mirror><id>debian</id><mirrorOf>*</mirrorOf>" +
            "<url>file:///usr/share/maven-repo</url></mirror></mirrors></settings>");

    [Fact]
    public async Task PomResolvesThroughDependencyTreeWithTestScopeAsDev()
    {
        using var scan = new ResolverScan(new MavenRegistrarModule());
        // The settings' local repository is the folder that WriteMavenRepository fills.
        WriteSettings(scan, scan.WriteMavenRepository());
        scan.Write("app/pom.xml", """
            <project><modelVersion>4.0.0</modelVersion><groupId>org.demo</groupId><artifactId>demo</artifactId><version>0.1</version>
            <dependencies>
              <dependency><groupId>com.example</groupId><artifactId>liba</artifactId><version>1.0</version></dependency>
              <dependency><groupId>com.example</groupId><artifactId>testlib</artifactId><version>3.0</version><scope>test</scope></dependency>
            </dependencies></project>
            """);

        var result = Assert.Single(await scan.Resolve("app/pom.xml"));

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal("app/pom.xml", result.PackageManagerFile);
        var liba = Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:liba");
        var libb = Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:libb");
        var testlib = Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:testlib");
        Assert.Equal(("1.0", true, false), (liba.Id.Version, liba.IsDirect, liba.IsDevelopment));
        Assert.Equal(("2.0", false, false), (libb.Id.Version, libb.IsDirect, libb.IsDevelopment));
        // testlib has test scope, so it is both direct and development.
        Assert.Equal(("3.0", true, true), (testlib.Id.Version, testlib.IsDirect, testlib.IsDevelopment));
        // Child names are group:artifact, so the part after the colon is the artifact id.
        Assert.Equal("libb", Assert.Single(liba.Children).Name.Split(':')[1]);
        Assert.False(File.Exists(Path.Combine(scan.Project, "app", "dependency_tree.txt")));
    }

    [Fact]
    public async Task PomThatDoesNotParseEndsInInvalidFile()
    {
        using var scan = new ResolverScan(new MavenRegistrarModule());
        // The settings name a repository folder that this test leaves unwritten.
        WriteSettings(scan, Path.Combine(scan.Root, "repo"));
        // The closing tag does not match the open modelVersion element, so the XML does not parse.
        scan.Write("pom.xml", "<project><modelVersion>4.0.0</broken>");

        var result = Assert.Single(await scan.Resolve("pom.xml"));

        Assert.Equal(DependencyResolverStatus.InvalidFile, result.DependencyResolverStatus);
        Assert.Empty(result.Dependencies);
    }
}
