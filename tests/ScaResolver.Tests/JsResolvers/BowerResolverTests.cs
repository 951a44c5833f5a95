/*
 * Runs the Bower resolver module through a ResolverScan on bower.json files written by each test.
 * It checks a two-level tree of local packages, and the Failed result with its message when a
 * package folder does not exist.
 */
using Peldera.SourceResolver.Bower;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.JsResolvers;

/// <summary>
/// The Bower registry is out of reach here: the bower.json files point at local package folders, and bower runs as
/// root only with --allow-root, passed as Bower's extra parameters the way the command line stores them.
/// </summary>
public sealed class BowerResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new BowerRegistrarModule());

    /// <summary>
    /// Set in the constructor, so each test's scan carries the argument before Resolve runs.
    /// </summary>
    public BowerResolverTests() => _scan.Arguments.AdditionalScanArguments[DependencyType.Bower] = "--allow-root";

    public void Dispose() => _scan.Dispose();

    [Fact]
    public async Task Resolves_a_bower_json_to_the_tree_of_its_packages()
    {
        // Write returns the file path, and its folder is the package source that liba's bower.json
        // names. The $$$ raw string keeps single braces as JSON and interpolates only triple ones.
        var libb = Path.GetDirectoryName(_scan.Write("packages/libb/bower.json", """{"name":"libb","version":"2.0.0"}"""))!;
        var liba = Path.GetDirectoryName(_scan.Write("packages/liba/bower.json",
            $$$"""{"name":"liba","version":"1.0.0","dependencies":{"libb":"{{{libb}}}"}}"""))!;
        _scan.Write("app/bower.json", $$$"""{"name":"app","dependencies":{"liba":"{{{liba}}}"}}""");

        var result = Assert.Single(await _scan.Resolve("app/bower.json"));

        Assert.Equal(ResolvingModuleType.Bower, result.ResolvingModuleType);
        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // liba is what app names, so it is direct; libb only comes in through liba.
        var libA = result.Named("liba");
        Assert.Equal("1.0.0", libA.Id.Version);
        Assert.True(libA.IsDirect);
        Assert.Equal(["libb"], libA.ChildNames());
        var libB = result.Named("libb");
        Assert.Equal("2.0.0", libB.Id.Version);
        Assert.False(libB.IsDirect);
    }

    [Fact]
    public async Task Fails_when_bower_cannot_find_a_package()
    {
        // The dependency points at a folder under the project that is never created.
        _scan.Write("bower.json", $$$"""{"name":"app","dependencies":{"gone":"{{{Path.Combine(_scan.Project, "gone")}}}"}}""");

        var result = Assert.Single(await _scan.Resolve("bower.json"));

        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
        Assert.Equal("Bower package manager failed - Failed to resolve bower dependencies", result.Message);
        Assert.Empty(result.Dependencies);
    }
}
