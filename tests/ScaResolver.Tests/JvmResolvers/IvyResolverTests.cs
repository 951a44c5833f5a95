/*
 * Runs the Ivy resolver module through a ResolverScan on an ivy.xml whose settings point Ivy at
 * the local file repository from WriteMavenRepository. It checks that the module tree comes out
 * with direct and transitive flags. It also checks that build.xml is reported Skipped and left as
 * it was, and that no ivyReports folder is left in the project.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Ivy;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.JvmResolvers;

public sealed class IvyResolverTests
{
    [Fact]
    public async Task IvyXmlResolvesThroughAntReportAndLeavesBuildXmlUnchanged()
    {
        using var scan = new ResolverScan(new IvyRegistrarModule());
        // Extra arguments for Ivy, here a -lib path to the Ivy jar.
        scan.Arguments.AdditionalScanArguments[DependencyType.Ivy] = "-lib /usr/share/java/ivy.jar";
        var repository = scan.WriteMavenRepository();
        // The cache sits under scan.Root, outside the project, and the only resolver reads the
        // local repository in Maven layout.
        scan.Write("ivysettings.xml", $"""
            <ivysettings>
              <settings defaultResolver="local"/>
              <caches defaultCacheDir="{scan.Root}/ivy-cache"/>
              <resolvers><ibiblio name="local" m2compatible="true" root="file://{repository}"/></resolvers>
            </ivysettings>
            """);
        scan.Write("ivy.xml", """
            <ivy-module version="2.0">
              <info organisation="org.demo" module="demo"/>
              <dependencies><dependency org="com.example" name="liba" rev="1.0"/></dependencies>
            </ivy-module>
            """);
        var buildXml = scan.Write("build.xml", """
            <project name="demo" default="resolve" xmlns:ivy="antlib:org.apache.ivy.ant">
              <target name="resolve"><ivy:resolve/></target>
            </project>
            """);
        var originalBuildXml = File.ReadAllText(buildXml);

        var results = await scan.Resolve("ivy.xml", "build.xml");

        Assert.Equal(DependencyResolverStatus.Skipped, Assert.Single(results, r => r.PackageManagerFile == "build.xml").DependencyResolverStatus);
        var result = Assert.Single(results, r => r.PackageManagerFile == "ivy.xml");
        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        var liba = Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:liba");
        var libb = Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:libb");
        Assert.Equal(("1.0", true), (liba.Id.Version, liba.IsDirect));
        // libb is not in ivy.xml; it comes from liba's pom in the repository.
        Assert.Equal(("2.0", false), (libb.Id.Version, libb.IsDirect));
        Assert.Equal(originalBuildXml, File.ReadAllText(buildXml));
        Assert.False(Directory.Exists(Path.Combine(scan.Project, "ivyReports")));
    }
}
