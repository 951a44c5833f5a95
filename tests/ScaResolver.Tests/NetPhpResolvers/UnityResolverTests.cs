/*
 * Checks the Unity resolver against Packages/manifest.json. With packages-lock.json present, the
 * single result belongs to the manifest. Versions and children then come from the lock file's
 * dependencies maps, and packages reached only through others are indirect. Without a lock file
 * the status is Partial, and an embedded package's own package.json supplies its children.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.Unity;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.NetPhpResolvers;

public sealed class UnityResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new UnityRegistrarModule());

    public void Dispose() => _scan.Dispose();

    [Fact]
    public async Task Resolves_the_manifest_through_its_lock_file_with_children()
    {
        _scan.Write("Packages/manifest.json", """{"dependencies":{"com.unity.test-framework":"1.1.33","com.unity.ugui":"1.0.0"}}""");
        // Unity writes the lock file's packages in name order
        _scan.Write("Packages/packages-lock.json", """
            {"dependencies":{
              "com.unity.ext.nunit":{"version":"1.0.6","depth":1,"source":"registry","dependencies":{}},
              "com.unity.modules.imgui":{"version":"1.0.0","depth":1,"source":"builtin","dependencies":{}},
              "com.unity.test-framework":{"version":"1.1.33","depth":0,"source":"registry",
                "dependencies":{"com.unity.ext.nunit":"1.0.6","com.unity.modules.imgui":"1.0.0"}},
              "com.unity.ugui":{"version":"1.0.0","depth":0,"source":"builtin","dependencies":{"com.unity.modules.imgui":"1.0.0"}}
            }}
            """);

        // Both files are passed in, but one result comes back and it is filed under the manifest;
        // the lock file is only read alongside it.
        var result = Assert.Single(await _scan.Resolve("Packages/manifest.json", "Packages/packages-lock.json"));

        Assert.Equal(("Packages/manifest.json", DependencyResolverStatus.Success), (result.PackageManagerFile, result.DependencyResolverStatus));
        Assert.Equal(["com.unity.ext.nunit", "com.unity.modules.imgui"], result.Named("com.unity.test-framework").ChildNames());
        // imgui is a child of both top-level packages and is listed under each of them, not kept
        // under only one.
        Assert.Equal(["com.unity.modules.imgui"], result.Named("com.unity.ugui").ChildNames());
        Assert.Equal(("1.0.6", false), (result.Named("com.unity.ext.nunit").Id.Version, result.Named("com.unity.ext.nunit").IsDirect));
    }

    [Fact]
    public async Task Without_a_lock_file_attaches_the_embedded_packages_dependencies()
    {
        // The file: value points com.acme.tools at the folder Packages/com.acme.tools, whose
        // package.json is written on the next line.
        _scan.Write("Packages/manifest.json", """{"dependencies":{"com.acme.tools":"file:com.acme.tools","com.unity.ugui":"1.0.0"}}""");
        _scan.Write("Packages/com.acme.tools/package.json", """{"name":"com.acme.tools","dependencies":{"com.unity.ugui":"1.0.0","com.acme.core":"2.1.0"}}""");

        var result = Assert.Single(await _scan.Resolve("Packages/manifest.json", "Packages/com.acme.tools/package.json"));

        Assert.Equal(DependencyResolverStatus.Partial, result.DependencyResolverStatus);
        // ugui is both a direct manifest entry and a child of the embedded package; com.acme.core
        // comes only from package.json, so it is indirect.
        Assert.Equal(["com.acme.core", "com.unity.ugui"], result.Named("com.acme.tools").ChildNames());
        Assert.False(result.Named("com.acme.core").IsDirect);
    }
}
