using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Pip;
using Xunit;

namespace ScaResolver.Tests.PythonResolvers;

public sealed class PipResolverTests : IDisposable
{
    private readonly PythonScan _scan = new();

    public PipResolverTests()
    {
        _scan.ResolverToolWheels();
        _scan.Wheel("liba", "1.0", ["libc>=1.0"]);
        _scan.Wheel("libb", "2.0");
        _scan.Wheel("libc", "1.1");
        _scan.Wheel("libd", "1.0");
    }

    [Fact]
    public async Task RequirementsFileResolvesToTheInstalledTree()
    {
        _scan.File("requirements.txt", "liba==1.0\nlibb  # comment\n");

        var result = Assert.Single(await _scan.Resolve(new PipRegistrarModule(), "requirements.txt"));

        Assert.Equal(DependencyResolverStatus.SUCCESS, result.DependencyResolverStatus);
        Assert.Equal("requirements.txt", result.PackageManagerFile);
        AssertTree(result.Dependencies, libcIsDirect: false);
    }

    [Fact]
    public async Task PyProjectWithoutPoetryResolvesTheProjectRequirements()
    {
        _scan.File("app/pyproject.toml", """
            [build-system]
            requires = ["setuptools"]
            build-backend = "setuptools.build_meta"

            [project]
            name = "demo"
            version = "0.1"
            dependencies = ["liba==1.0", "libb", "libc"]

            [project.optional-dependencies]
            dev = ["libd"]
            """);

        var result = Assert.Single(await _scan.Resolve(new PipRegistrarModule(), "app/pyproject.toml"));

        Assert.Equal(DependencyResolverStatus.SUCCESS, result.DependencyResolverStatus);
        var libd = Assert.Single(result.Dependencies, d => d.Id.Name == "libd");
        Assert.True(libd.IsDirect && libd.IsDevelopment);
        // libc sits under liba in the tree; the project's metadata makes it direct too
        AssertTree(result.Dependencies.Where(d => d != libd), libcIsDirect: true);
    }

    [Fact]
    public async Task RequirementPipCannotFindFailsTheFile()
    {
        _scan.File("requirements.txt", "liba==1.0\nnotthere==9.9\n");

        var result = Assert.Single(await _scan.Resolve(new PipRegistrarModule(), "requirements.txt"));

        Assert.Equal(DependencyResolverStatus.FailedToResolve, result.DependencyResolverStatus);
        Assert.Equal("Pip package manager failed - Pip package manager failed", result.Message);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public async Task QuickAnalysisReadsThePinnedRequirementsWithoutPip()
    {
        _scan.Arguments.UseQuickAnalysis = true;
        _scan.File("requirements.txt", "liba[extra]==1.0 ; python_version > '3'\nlibb>=2\n-r other.txt\n");

        var result = Assert.Single(await _scan.Resolve(new PipRegistrarModule(), "requirements.txt"));

        var dependency = Assert.Single(result.Dependencies);
        Assert.Equal(("liba", "1.0", true), (dependency.Id.Name, dependency.Id.Version, dependency.IsDirect));
    }

    private static void AssertTree(IEnumerable<ResolvedDependencyV1> dependencies, bool libcIsDirect)
    {
        var byName = dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(["liba", "libb", "libc"], byName.Keys.Order());
        Assert.True(byName["liba"].IsDirect && byName["libb"].IsDirect);
        Assert.Equal(libcIsDirect, byName["libc"].IsDirect);
        var child = Assert.Single(byName["liba"].Children);
        Assert.Equal(("libc", "1.1"), (child.Name, child.Version));
        Assert.Empty(byName["libb"].Children);
    }

    public void Dispose() => _scan.Dispose();
}
