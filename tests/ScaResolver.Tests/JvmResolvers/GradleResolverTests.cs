/*
 * Runs the Gradle resolver module through a ResolverScan against a build.gradle that reads from
 * the local file repository made by WriteMavenRepository, so no remote repository is named. The
 * tests cover a normal tree, an artifact missing from that repository, a gradlew wrapper that
 * fails, and a dependency lock file resolved in quick analysis.
 */
using Peldera.SourceResolver.Gradle;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.JvmResolvers;

public sealed class GradleResolverTests
{
    /// <summary>
    /// $$ makes {{repository}} and {{extraDependency}} the interpolations while single braces stay
    /// Gradle syntax; extraDependency is appended straight after the liba line, so callers start it
    /// with a newline.
    /// </summary>
    private static string BuildGradle(string repository, string extraDependency = "") => $$"""
        apply plugin: 'java'
        repositories { maven { url "file://{{repository}}" } }
        dependencies {
            compile 'com.example:liba:1.0'{{extraDependency}}
            testCompile 'com.example:testlib:3.0'
        }
        task hello << { println 'hello' }
        """;

    [Fact]
    public async Task BuildGradleResolvesThroughGradleDependenciesAndIsRestored()
    {
        using var scan = new ResolverScan(new GradleRegistrarModule());
        var buildGradle = BuildGradle(scan.WriteMavenRepository());
        scan.Write("build.gradle", buildGradle);

        var result = Assert.Single(await scan.Resolve("build.gradle"));

        Assert.Equal(DependencyResolverStatus.Complete, result.DependencyResolverStatus);
        // a package in both a main and a test configuration is listed for each
        Assert.Contains(result.Dependencies, d => d.Id.Name == "com.example:liba" && d.Id.Version == "1.0" && d.IsDirect && !d.IsDevelopment);
        // libb comes in only through liba, so every entry for it is transitive.
        Assert.All(result.Dependencies.Where(d => d.Id.Name == "com.example:libb"), libb => Assert.False(libb.IsDirect));
        Assert.True(Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:testlib").IsDevelopment);
        // The build file must read back exactly as written once resolution is over.
        Assert.Equal(buildGradle, File.ReadAllText(Path.Combine(scan.Project, "build.gradle")));
    }

    [Fact]
    public async Task MissingArtifactMarksTheResultPartial()
    {
        using var scan = new ResolverScan(new GradleRegistrarModule());
        // com.example:missing:9.9 is not in the repository, while liba still resolves from it.
        scan.Write("build.gradle", BuildGradle(scan.WriteMavenRepository(), "\n    compile 'com.example:missing:9.9'"));

        var result = Assert.Single(await scan.Resolve("build.gradle"));

        Assert.Equal(DependencyResolverStatus.CompleteWithPartialDependencies, result.DependencyResolverStatus);
        Assert.Contains(result.Dependencies, d => d.Id.Name == "com.example:liba");
        Assert.DoesNotContain(result.Dependencies, d => d.Id.Name == "com.example:missing");
    }

    [Fact]
    public async Task WrapperThatFailsFallsBackToGradle()
    {
        using var scan = new ResolverScan(new GradleRegistrarModule());
        scan.Write("build.gradle", BuildGradle(scan.WriteMavenRepository()));
        // A wrapper script that prints an error and exits with 1; the wrapper jar and properties
        // below make the project look like it uses the wrapper.
        scan.Write("gradlew", "#!/bin/sh\necho 'Could not download the distribution' >&2\nexit 1\n");
        scan.Write("gradle/wrapper/gradle-wrapper.jar", string.Empty);
        scan.Write("gradle/wrapper/gradle-wrapper.properties", "distributionUrl=https\\://services.gradle.org/distributions/gradle-8.5-bin.zip\n");

        var result = Assert.Single(await scan.Resolve("build.gradle"));

        // Resolution still completes after the wrapper fails.
        Assert.Equal(DependencyResolverStatus.Complete, result.DependencyResolverStatus);
        Assert.Contains(result.Dependencies, d => d.Id.Name == "com.example:liba");
    }

    [Fact]
    public async Task LockFileResolvesWithoutToolInQuickAnalysis()
    {
        using var scan = new ResolverScan(new GradleRegistrarModule());
        // With quick analysis on, the lock file below is resolved by itself, without a
        // build.gradle.
        scan.Arguments.UseQuickAnalysis = true;
        scan.Write("gradle/dependency-locks/compileClasspath.lockfile", """
            # This is a Gradle generated file for dependency locking.
            com.example:liba:1.0=compileClasspath,runtimeClasspath
            com.example:libb:2.0=compileClasspath
            """);

        var result = Assert.Single(await scan.Resolve("gradle/dependency-locks/compileClasspath.lockfile"));

        Assert.Equal(DependencyResolverStatus.Complete, result.DependencyResolverStatus);
        // Each lock line is group:artifact:version followed by its configurations, and the
        // expected names keep group and artifact joined.
        Assert.Equal(["com.example:liba 1.0", "com.example:libb 2.0"],
            result.Dependencies.Select(d => $"{d.Id.Name} {d.Id.Version}").Order());
    }
}
