/*
 * Runs the resolver from SbtRegistrarModule over a written build.sbt and expects one Success
 * result of module type Sbt. Both libraryDependencies come back as direct, and only the one scoped
 * % Test is flagged as development. Afterwards project/plugins.sbt must not exist in the scanned
 * project.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.Sbt;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.JvmResolvers;

public sealed class SbtResolverTests
{
    [Fact]
    public async Task BuildSbtResolvesThroughSbtWithTestOnlyDependenciesAsDev()
    {
        using var scan = new ResolverScan(new SbtRegistrarModule());
        scan.UsePath(ResolverScan.RepositoryPath("stubs/sbt"));
        scan.Write("build.sbt", """
            organization := "org.demo"
            name := "demo"
            version := "0.1"
            libraryDependencies += "com.example" % "liba" % "1.0"
            libraryDependencies += "com.example" % "testlib" % "3.0" % Test
            """);

        var result = Assert.Single(await scan.Resolve("build.sbt"));

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Sbt, result.ResolvingModuleType);
        var liba = Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:liba");
        var testlib = Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:testlib");
        // The tuple compares version, direct flag and development flag in one assertion, so a
        // failure shows all three; liba has no configuration after its version, so it counts as
        // production.
        Assert.Equal(("1.0", true, false), (liba.Id.Version, liba.IsDirect, liba.IsDevelopment));
        Assert.Equal(("3.0", true, true), (testlib.Id.Version, testlib.IsDirect, testlib.IsDevelopment));
        Assert.False(File.Exists(Path.Combine(scan.Project, "project", "plugins.sbt")));
    }
}
