/*
 * Runs the pnpm resolver module through a ResolverScan on pnpm-lock.yaml files in the version 9
 * layout. In that layout, importers list each workspace's direct dependencies and snapshots list
 * each package's own. The tests check direct and transitive flags and how development flags
 * combine. They also check the result for a package.json beside the lock file and for a lock file
 * that does not parse.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.Pnpm;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.JsResolvers;

public sealed class PnpmResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new PnpmRegistrarModule());

    public void Dispose() => _scan.Dispose();

    [Fact]
    public async Task Resolves_a_v9_pnpm_lock_with_dev_dependencies_flagged_and_answers_its_package_json()
    {
        // is-number is a direct dev dependency that debug also needs, so it is used in production too.
        _scan.Write("app/pnpm-lock.yaml", """
            lockfileVersion: '9.0'

            importers:

              .:
                dependencies:
                  debug:
                    specifier: 4.3.4
                    version: 4.3.4
                devDependencies:
                  is-number:
                    specifier: 7.0.0
                    version: 7.0.0
                  is-odd:
                    specifier: 3.0.1
                    version: 3.0.1

            packages:

              debug@4.3.4:
                resolution: {integrity: sha512-debug}

              is-number@7.0.0:
                resolution: {integrity: sha512-isnumber}

              is-odd@3.0.1:
                resolution: {integrity: sha512-isodd}

              ms@2.1.2:
                resolution: {integrity: sha512-ms}

            snapshots:

              debug@4.3.4:
                dependencies:
                  ms: 2.1.2
                  is-number: 7.0.0

              is-number@7.0.0: {}

              is-odd@3.0.1:
                dependencies:
                  is-number: 7.0.0

              ms@2.1.2: {}
            """);
        // A package.json in the same folder as the lock file; the lock file is what gets resolved,
        // and this file's own result is InvalidManifestFile.
        _scan.Write("app/package.json", """{"name":"app"}""");

        var results = await _scan.Resolve("app/pnpm-lock.yaml", "app/package.json");

        // One result for each of the two paths passed.
        Assert.Equal(2, results.Count);
        // Results are read by index, so the test relies on them coming in the order the paths were
        // passed.
        var lockResult = results[0];
        Assert.Equal(DependencyResolverStatus.Success, lockResult.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Pnpm, lockResult.ResolvingModuleType);
        var debug = lockResult.Named("debug");
        Assert.True(debug.IsDirect);
        Assert.False(debug.IsDevelopment);
        // The expected children are in name order, not in the snapshot's ms-first order.
        Assert.Equal(["is-number", "ms"], debug.ChildNames());
        Assert.False(lockResult.Named("ms").IsDirect);
        // is-odd is only ever a dev dependency, so it stays development.
        Assert.True(lockResult.Named("is-odd").IsDevelopment);
        Assert.False(lockResult.Named("is-number").IsDevelopment);
        Assert.Equal("app/package.json", results[1].PackageManagerFile);
        Assert.Equal(DependencyResolverStatus.InvalidManifestFile, results[1].DependencyResolverStatus);
    }

    [Fact]
    public async Task Reports_a_lock_file_it_cannot_parse()
    {
        // The importers value is an unclosed YAML flow sequence, so the file fails to parse rather
        // than resolving to nothing.
        _scan.Write("pnpm-lock.yaml", "lockfileVersion: '9.0'\nimporters: [not, a, map\n");

        var result = Assert.Single(await _scan.Resolve("pnpm-lock.yaml"));

        Assert.Equal(DependencyResolverStatus.FailedToParseManifestFile, result.DependencyResolverStatus);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public async Task A_package_that_one_importer_needs_in_production_and_another_in_dev_is_production()
    {
        // debug is a production dependency of the root importer and a dev dependency of
        // packages/tool.
        _scan.Write("app/pnpm-lock.yaml", """
            lockfileVersion: '9.0'

            importers:

              .:
                dependencies:
                  debug:
                    specifier: 4.3.4
                    version: 4.3.4

              packages/tool:
                devDependencies:
                  debug:
                    specifier: 4.3.4
                    version: 4.3.4

            packages:

              debug@4.3.4:
                resolution: {integrity: sha512-debug}

              ms@2.1.2:
                resolution: {integrity: sha512-ms}

            snapshots:

              debug@4.3.4:
                dependencies:
                  ms: 2.1.2

              ms@2.1.2: {}
            """);

        var lockResult = (await _scan.Resolve("app/pnpm-lock.yaml"))[0];

        Assert.False(lockResult.Named("debug").IsDevelopment);
        // ms is reached only through debug, so it takes debug's production status.
        Assert.False(lockResult.Named("ms").IsDevelopment);
    }
}
