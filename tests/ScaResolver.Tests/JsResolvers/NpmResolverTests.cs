/*
 * Runs the npm resolver module through a ResolverScan on package.json and package-lock.json files.
 * It checks which files get resolved, how dev and direct flags are set, and what is left on disk.
 * A plain package.json gets a lock file made beside it without node_modules. A yarn project or an
 * existing lock file is left unresolved. Yarn workspace roots and npm workspaces decide which
 * folders count as their own projects.
 */
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.JsResolvers;

public sealed class NpmResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new NpmRegistrarModule());

    // `npm audit signatures` asks a signature host that is out of reach here; without retries it fails at once.
    public NpmResolverTests() => _scan.Arguments.EnvironmentVariables["npm_config_fetch_retries"] = "0";

    public void Dispose() => _scan.Dispose();

    [Fact]
    public async Task Resolves_a_package_json_to_its_npm_tree_with_dev_dependencies_flagged()
    {
        _scan.Write("app/package.json",
            """{"name":"app","version":"1.0.0","dependencies":{"debug":"4.3.4"},"devDependencies":{"is-number":"7.0.0"}}""");

        var result = Assert.Single(await _scan.Resolve("app/package.json"));

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // The manifest path is reported relative to the project folder.
        Assert.Equal("app/package.json", result.PackageManagerFile);
        var debug = result.Named("debug");
        Assert.True(debug.IsDirect);
        Assert.False(debug.IsDevelopment);
        // ms is not in package.json; it arrives as the one child of debug and is marked
        // transitive.
        Assert.Equal(["ms"], debug.ChildNames());
        var ms = result.Named("ms");
        Assert.Equal("2.1.2", ms.Id.Version);
        Assert.False(ms.IsDirect);
        Assert.True(result.Named("is-number").IsDevelopment);
        Assert.True(File.Exists(Path.Combine(_scan.Project, "app/package-lock.json")));
        Assert.False(Directory.Exists(Path.Combine(_scan.Project, "app/node_modules")), "only the lock file is made");
    }

    [Fact]
    public async Task Leaves_lock_files_and_yarn_projects_unresolved()
    {
        _scan.Write("yarn-app/package.json", """{"name":"yarn-app","dependencies":{"debug":"4.3.4"}}""");
        // A yarn.lock beside the manifest marks the folder as a yarn project.
        _scan.Write("yarn-app/yarn.lock", "# yarn lockfile v1\n");
        _scan.Write("locked/package-lock.json", """{"name":"locked","lockfileVersion":3,"packages":{}}""");

        var results = await _scan.Resolve("yarn-app/package.json", "locked/package-lock.json");

        // Ordered so the check does not depend on the order the results come in.
        Assert.Equal(["locked/package-lock.json", "yarn-app/package.json"], results.Select(r => r.PackageManagerFile).Order());
        Assert.All(results, result =>
        {
            Assert.Equal(DependencyResolverStatus.ShouldNotBeResolved, result.DependencyResolverStatus);
            Assert.Empty(result.Dependencies);
        });
        // No lock file is generated for a folder left unresolved.
        Assert.False(File.Exists(Path.Combine(_scan.Project, "yarn-app/package-lock.json")));
    }

    [Fact]
    public async Task A_yarn_workspace_root_leaves_a_sibling_folder_whose_name_begins_the_same_to_npm()
    {
        _scan.Write("app/package.json", """{"name":"app","workspaces":["packages/*"]}""");
        _scan.Write("app/yarn.lock", "# yarn lockfile v1\n");
        // app2 starts with the same letters as the workspace root app but is its sibling, so it
        // must not be treated as inside that yarn workspace.
        _scan.Write("app2/package.json", """{"name":"app2","version":"1.0.0","dependencies":{"ms":"2.1.2"}}""");

        var results = await _scan.Resolve("app/package.json", "app2/package.json");

        var app2 = Assert.Single(results, r => r.PackageManagerFile == "app2/package.json");
        Assert.Equal(DependencyResolverStatus.Success, app2.DependencyResolverStatus);
        Assert.True(app2.Named("ms").IsDirect);
    }

    [Fact]
    public async Task A_workspace_named_otherwise_than_its_folder_has_its_own_dependencies_as_direct_ones()
    {
        // The workspace folder libs/c holds a package named pkg-c, so the folder name and the
        // package name differ.
        _scan.Write("web/package.json", """{"name":"root","version":"1.0.0","workspaces":["libs/c"]}""");
        _scan.Write("web/libs/c/package.json", """{"name":"pkg-c","version":"1.0.0","dependencies":{"ms":"2.1.2"}}""");

        var results = await _scan.Resolve("web/package.json", "web/libs/c/package.json");

        var workspace = Assert.Single(results, r => r.PackageManagerFile == "web/libs/c/package.json");
        // ms is the workspace's only dependency, and it counts as direct in that workspace's own
        // result.
        Assert.Equal(("ms", true), (Assert.Single(workspace.Dependencies).Id.Name, workspace.Named("ms").IsDirect));
    }

    [Fact]
    public async Task Reports_the_failure_when_npm_cannot_install_a_dependency()
    {
        // A package name the registry is not expected to have, so creating the lock file fails.
        _scan.Write("package.json", """{"name":"app","dependencies":{"no-such-package-peldera-test-0":"1.0.0"}}""");

        var result = Assert.Single(await _scan.Resolve("package.json"));

        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
        Assert.StartsWith("Npm package manager failed - Failed to create package lock file", result.Message);
        Assert.Empty(result.Dependencies);
    }
}
