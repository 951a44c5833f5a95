/*
 * Exercises the NuGet resolvers on an SDK-style project and on a legacy packages.config. A csproj
 * is restored into a lock file, and direct and transitive packages with their edges are read from
 * it. A restore that makes no lock file gives FailedToResolve with an empty list. packages.config
 * is read as XML and every listed package is direct; malformed XML gives Failed with a message
 * that starts with the legacy resolver's name.
 */
using Peldera.SourceResolver.Nuget;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.NetPhpResolvers;

public sealed class NugetResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new NugetRegistrarModule());

    public void Dispose() => _scan.Dispose();

    [Fact]
    public async Task Restores_an_sdk_project_to_its_tree_with_transitive_packages()
    {
        _scan.Write("src/app/app.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
              <ItemGroup>
                <PackageReference Include="Newtonsoft.Json" Version="13.0.4" />
                <PackageReference Include="Serilog.Sinks.Console" Version="6.0.0" />
              </ItemGroup>
            </Project>
            """);

        var result = Assert.Single(await _scan.Resolve("src/app/app.csproj"));

        Assert.Equal((ResolvingModuleType.Nuget, DependencyResolverStatus.Success), (result.ResolvingModuleType, result.DependencyResolverStatus));
        Assert.True(result.Named("Newtonsoft.Json").IsDirect);
        // Serilog is not referenced in the csproj; it arrives only as a dependency of
        // Serilog.Sinks.Console, so it is that sink's single child and is indirect.
        var sink = result.Named("Serilog.Sinks.Console");
        Assert.Equal(("6.0.0", true), (sink.Id.Version, sink.IsDirect));
        Assert.Equal(["Serilog"], sink.ChildNames());
        var serilog = result.Named("Serilog");
        Assert.Equal(("4.0.0", false), (serilog.Id.Version, serilog.IsDirect));
        // the restore's temporary lock file is gone
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(_scan.Project, "src/app")), f => !f.EndsWith(".csproj"));
    }

    [Fact]
    public async Task A_restore_that_makes_no_lock_file_fails_the_project()
    {
        _scan.Write("app.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
              <ItemGroup><PackageReference Include="Acme.NoSuchPackage.Anywhere" Version="1.0.0" /></ItemGroup>
            </Project>
            """);

        // The package cannot be restored, so no lock file appears; the exact message text is
        // asserted, so rewording it in the resolver breaks this test.
        var result = Assert.Single(await _scan.Resolve("app.csproj"));

        Assert.Equal(DependencyResolverStatus.FailedToResolve, result.DependencyResolverStatus);
        Assert.Equal("Nuget package manager failed - Failed to create package lock file", result.Message);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public async Task Reads_a_packages_config()
    {
        _scan.Write("legacy/packages.config", """
            <?xml version="1.0" encoding="utf-8"?>
            <packages>
              <package id="Newtonsoft.Json" version="12.0.3" targetFramework="net472" />
              <package id="xunit" version="2.4.1" targetFramework="net472" developmentDependency="true" />
            </packages>
            """);

        var result = Assert.Single(await _scan.Resolve("legacy/packages.config"));

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // Ids render as name:version, and Order sorts them so the check does not depend on the
        // order the XML is read in.
        Assert.Equal(["Newtonsoft.Json:12.0.3", "xunit:2.4.1"], result.Dependencies.Select(d => d.Id.ToString()).Order());
        // Marking xunit with developmentDependency does not make it indirect; only IsDirect is
        // checked here, not the development flag.
        Assert.All(result.Dependencies, d => Assert.True(d.IsDirect));
    }

    [Fact]
    public async Task A_malformed_packages_config_fails()
    {
        // The document stops inside the package element, so XML parsing fails before any
        // dependency is recorded.
        _scan.Write("packages.config", "<packages><package id=\"Newtonsoft.Json\"");

        var result = Assert.Single(await _scan.Resolve("packages.config"));

        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
        Assert.StartsWith("NugetLegacyDependencyResolver failed - ", result.Message);
        Assert.Empty(result.Dependencies);
    }
}
