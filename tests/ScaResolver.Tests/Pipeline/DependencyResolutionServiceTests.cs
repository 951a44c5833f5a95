/*
 * Drives IDependencyResolutionService from the pipeline container without any package manager.
 * Each test builds one resolution, started in the constructor, by adding nodes, edges and flags,
 * then reads EndDependencyResolution. Nodes not reachable from a direct node are dropped. The
 * first test also round-trips the result through ICustomConverter to pin its JSON shape.
 */
using Autofac;
using Newtonsoft.Json.Linq;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Xunit;

namespace ScaResolver.Tests.Pipeline;

public sealed class DependencyResolutionServiceTests : IDisposable
{
    private readonly PipelineContainer _scan = new();
    private readonly IDependencyResolutionService _service;

    /// <summary>
    /// Resets the service, then sets the file, module type and status that every result carries
    /// unless a test sets them again, as the last test does with the status.
    /// </summary>
    public DependencyResolutionServiceTests()
    {
        _service = _scan.Container.Resolve<IDependencyResolutionService>();
        _service.ResetDependencyResolution();
        _service.SetPackageManagerFile("web/package.json");
        // another name the resolvers use for Npm
        _service.SetResolvingModuleType(ResolvingModuleType.Regular);
        _service.SetDependencyResolverStatus(DependencyResolverStatus.Success);
    }

    public void Dispose() => _scan.Dispose();

    /// <summary>
    /// Each call makes a new Guid, so two calls with the same name are separate nodes, which the
    /// edge test below relies on.
    /// </summary>
    private static ResolvedDependencyV2 Dependency(string name, bool isDirect, bool isDev = false) =>
        new(Guid.NewGuid(), name, "1.0.0", isDirect, isDev, ResolvingModuleType.Npm);

    [Fact]
    public async Task The_tree_ends_in_a_result_whose_json_keeps_dependencies_and_children()
    {
        var parent = Dependency("parent", isDirect: false);
        var child = Dependency("child", isDirect: false);
        _service.AddDependency(parent);
        _service.AddChildDependency(parent, child);
        _service.AddDependency(Dependency("tool", isDirect: true, isDev: true));
        _service.AddDependency(Dependency("orphan", isDirect: false));
        // parent was added as indirect; marking it direct afterwards is what keeps it and its
        // child, while orphan, never reachable from a direct node, is dropped.
        _service.MarkDependenciesAsDirect(d => d.Id.Name == "parent");

        var result = _service.EndDependencyResolution();
        var path = Path.Combine(_scan.Folder, "result.json");
        await _scan.Container.Resolve<ICustomConverter>().SerializeToJsonFile(result, path);
        var json = JObject.Parse(await File.ReadAllTextAsync(path));

        Assert.Equal("web/package.json", (string)json["PackageManagerFile"]!);
        Assert.Equal("Npm", (string)json["ResolvingModuleType"]!);
        Assert.Equal("Success", (string)json["DependencyResolverStatus"]!);
        var dependencies = json["Dependencies"]!.ToDictionary(d => (string)d["Id"]!["Name"]!);
        Assert.Equal(["child", "parent", "tool"], dependencies.Keys.Order());
        Assert.True((bool)dependencies["parent"]["IsDirect"]!);
        Assert.False((bool)dependencies["child"]["IsDirect"]!);
        Assert.True((bool)dependencies["tool"]["IsDevelopment"]!);
        // The edge is written as a reference by NodeId, so the parent's single child must carry
        // the same NodeId as the child's own entry.
        Assert.Equal(dependencies["child"]["Id"]!["NodeId"], dependencies["parent"]["Children"]!.Single()["NodeId"]);

        var readBack = await _scan.Container.Resolve<ICustomConverter>().DeserializeFromJsonFile<DependencyResolutionResult>(path);
        Assert.Equal(DependencyResolverStatus.Success, readBack.DependencyResolverStatus);
        Assert.Equal("child", readBack.Dependencies.Single(d => d.Id.Name == "parent").Children.Single().Name);
    }

    [Fact]
    public void Marking_an_indirect_node_direct_beside_an_equal_direct_node_keeps_the_parents_edge()
    {
        var app = Dependency("app", isDirect: true);
        var lib = Dependency("lib", isDirect: false);
        _service.AddDependency(app);
        _service.AddChildDependency(app, lib);
        _service.AddChildDependency(lib, Dependency("leaf", isDirect: false));
        // A second, direct lib with the same name and version as the indirect child under app;
        // marking lib direct must not cut app's edge, and lib keeps leaf.
        _service.AddDependency(Dependency("lib", isDirect: true));

        _service.MarkDependenciesAsDirect(d => d.Id.Name == "lib");

        var dependencies = _service.EndDependencyResolution().Dependencies;
        Assert.Equal(["lib"], dependencies.Single(d => d.Id.Name == "app").Children.Select(c => c.Name));
        Assert.Equal(["leaf"], dependencies.Single(d => d.Id.Name == "lib").Children.Select(c => c.Name));
    }

    [Fact]
    public void A_dev_dependency_marked_non_dev_is_reported_as_production()
    {
        _service.AddDependency(Dependency("shared", isDirect: true, isDev: true));

        // Clearing the flag is keyed by name and version, which matches the 1.0.0 that every
        // Dependency gets.
        _service.MarkDependencyAsNonDev("shared", "1.0.0");

        Assert.False(_service.EndDependencyResolution().Dependencies.Single().IsDevelopment);
    }

    [Fact]
    public void Potential_private_packages_are_added_as_direct_dependencies_unless_already_there()
    {
        _service.AddDependency(Dependency("known", isDirect: true));

        // known is already present and is not added twice, noversion has an empty version and is
        // left out, and the second list is added as development packages.
        _service.AddPotentialPrivatePackage([new Package("known", "1.0.0"), new Package("@corp/private", "2.0.0"), new Package("noversion", "")],
            [new Package("@corp/devtool", "3.0.0")]);

        var dependencies = _service.EndDependencyResolution().Dependencies;
        Assert.Equal(["@corp/devtool", "@corp/private", "known"], dependencies.Select(d => d.Id.Name).Order());
        Assert.True(dependencies.Single(d => d.Id.Name == "@corp/private").PotentialPrivate);
        Assert.True(dependencies.Single(d => d.Id.Name == "@corp/devtool").IsDevelopment);
    }

    [Fact]
    public void Without_a_direct_dependency_the_result_has_no_dependencies_but_keeps_the_status()
    {
        _service.AddDependency(Dependency("transitive", isDirect: false));
        // The status changes after the node is added; with no direct root the result has an empty
        // list but keeps this later status.
        _service.SetDependencyResolverStatus(DependencyResolverStatus.Failed);

        var result = _service.EndDependencyResolution();

        Assert.Empty(result.Dependencies);
        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
    }
}
