/*
 * Checks that the Composer resolver turns an installed PHP project into a dependency tree.
 * composer.json gets the Success result, and composer.lock gets a separate result with
 * NoDependenciesFoundInFile. Versions and parent-child links follow
 * vendor/composer/installed.json, and the dev flag follows its dev-package-names list. Each test
 * builds its own ResolverScan and releases it in Dispose.
 */
using Peldera.SourceResolver.Composer;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.NetPhpResolvers;

/// <summary>
/// Packagist is out of reach here: the project comes with its vendor tree installed (vendor/composer/installed.json
/// and the package folders), from which Debian's composer answers `composer show` offline.
/// </summary>
public sealed class ComposerResolverTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own scan and project
    /// folder.
    /// </summary>
    private readonly ResolverScan _scan = new(new ComposerRegistrarModule());

    public void Dispose() => _scan.Dispose();

    [Fact]
    public async Task Resolves_an_installed_project_to_its_tree_with_the_dev_flag()
    {
        _scan.Write("app/composer.json", """{"name":"acme/app","require":{"acme/liba":"1.0.0"},"require-dev":{"acme/devtool":"3.0.0"}}""");
        _scan.Write("app/composer.lock", "{}");
        _scan.Write("app/vendor/composer/installed.json", """
            {"packages":[
              {"name":"acme/liba","version":"1.0.0","type":"library","require":{"acme/libb":"^2.0"},"install-path":"../acme/liba"},
              {"name":"acme/libb","version":"2.1.0","type":"library","install-path":"../acme/libb"},
              {"name":"acme/devtool","version":"3.0.0","type":"library","install-path":"../acme/devtool"}
            ],"dev":true,"dev-package-names":["acme/devtool"]}
            """);
        // Creates the package folders that the install-path entries point to, which completes the
        // installed vendor tree next to installed.json.
        foreach (var package in new[] { "liba", "libb", "devtool" })
            Directory.CreateDirectory(Path.Combine(_scan.Project, "app/vendor/acme", package));

        var results = await _scan.Resolve("app/composer.json", "app/composer.lock");

        Assert.Equal(DependencyResolverStatus.NoDependenciesFoundInFile,
            Assert.Single(results, r => r.PackageManagerFile == "app/composer.lock").DependencyResolverStatus);
        var result = Assert.Single(results, r => r.PackageManagerFile == "app/composer.json");
        Assert.Equal((ResolvingModuleType.Composer, DependencyResolverStatus.Success), (result.ResolvingModuleType, result.DependencyResolverStatus));
        var liba = result.Named("acme/liba");
        Assert.Equal(("1.0.0", true, false), (liba.Id.Version, liba.IsDirect, liba.IsDevelopment));
        Assert.Equal(["acme/libb"], liba.ChildNames());
        var libb = result.Named("acme/libb");
        // libb is reached only through liba's require, so it is indirect, and the installed 2.1.0
        // is reported rather than the ^2.0 constraint.
        Assert.Equal(("2.1.0", false, false), (libb.Id.Version, libb.IsDirect, libb.IsDevelopment));
        var devtool = result.Named("acme/devtool");
        Assert.Equal(("3.0.0", true, true), (devtool.Id.Version, devtool.IsDirect, devtool.IsDevelopment));
    }
}
