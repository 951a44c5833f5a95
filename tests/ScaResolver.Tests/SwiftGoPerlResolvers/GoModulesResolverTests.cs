/*
 * Runs the Go modules resolver through ResolverScan with the system go reading a module proxy
 * written as plain files under the scan root. The constructor sets go's environment to use only
 * that proxy and keep its caches in the scan folder, then publishes three modules, where liba
 * requires libc. Each test writes a go.mod with GoMod and resolves it. The tests cover a full
 * module graph, a required module absent from the proxy, and a PATH without go.
 */
using System.IO.Compression;
using Peldera.SourceResolver.GoModules;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.SwiftGoPerlResolvers;

public sealed class GoModulesResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new GoModulesRegistrarModule());

    public GoModulesResolverTests()
    {
        // Debian's go reads modules only from a file:// proxy that the test writes; its caches stay in the scan folder.
        _scan.Arguments.EnvironmentVariables["GOPROXY"] = "file://" + Path.Combine(_scan.Root, "proxy");
        // Checksum-database lookups are turned off for modules that exist only in that folder.
        _scan.Arguments.EnvironmentVariables["GOSUMDB"] = "off";
        // Go writes its module cache read-only by default; -modcacherw keeps it writable so
        // Dispose can delete the scan folder.
        _scan.Arguments.EnvironmentVariables["GOFLAGS"] = "-modcacherw";
        // GOPATH and GOCACHE keep the module and build caches under Root.
        _scan.Arguments.EnvironmentVariables["GOPATH"] = Path.Combine(_scan.Root, "gopath");
        _scan.Arguments.EnvironmentVariables["GOCACHE"] = Path.Combine(_scan.Root, "gocache");
        // liba v1.0.0 requires libc v1.1.0; libb and libc have no requirements.
        Module("example.com/liba", "v1.0.0", "example.com/libc v1.1.0");
        Module("example.com/libb", "v1.2.0");
        Module("example.com/libc", "v1.1.0");
    }

    [Fact]
    public async Task GoModResolvesThroughTheModuleGraph()
    {
        GoMod("example.com/liba v1.0.0", "example.com/libb v1.2.0");

        var result = Assert.Single(await _scan.Resolve("go.mod"));

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.GoModules, result.ResolvingModuleType);
        var byName = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(["example.com/liba", "example.com/libb", "example.com/libc"], byName.Keys.Order());
        Assert.Equal(("v1.0.0", true), (byName["example.com/liba"].Id.Version, byName["example.com/liba"].IsDirect));
        Assert.Equal(("v1.2.0", true), (byName["example.com/libb"].Id.Version, byName["example.com/libb"].IsDirect));
        Assert.Equal(("v1.1.0", false), (byName["example.com/libc"].Id.Version, byName["example.com/libc"].IsDirect));
        var child = Assert.Single(byName["example.com/liba"].Children);
        Assert.Equal(("example.com/libc", "v1.1.0"), (child.Name, child.Version));
        Assert.Empty(byName["example.com/libb"].Children);
    }

    [Fact]
    public async Task FailingModuleGraphFailsTheFile()
    {
        // The proxy has no example.com/missing, so building the module graph fails.
        GoMod("example.com/missing v1.0.0");

        var result = Assert.Single(await _scan.Resolve("go.mod"));

        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
        Assert.Equal("Go modules Graph generator fail to execute", result.Message);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public async Task GoModWithoutGoIsReportedAsNotAvailable()
    {
        // PATH holds only the scan root, so no go command can be found.
        _scan.UsePath(_scan.Root, keepSystemPath: false);
        GoMod("example.com/liba v1.0.0");

        var result = Assert.Single(await _scan.Resolve("go.mod"));

        Assert.Equal(DependencyResolverStatus.NotAvailable, result.DependencyResolverStatus);
    }

    /// <summary>
    /// Writes go.mod with each requirement on its own tab-indented line inside one require block.
    /// </summary>
    private void GoMod(params string[] requires) =>
        _scan.Write("go.mod", $"module example.com/app\n\ngo 1.19\n\nrequire (\n\t{string.Join("\n\t", requires)}\n)\n");

    /// <summary>One module version in the proxy folder: its list entry, .info, .mod and .zip.</summary>
    private void Module(string path, string version, params string[] requires)
    {
        var goMod = $"module {path}\n\ngo 1.19\n" + string.Concat(requires.Select(r => $"require {r}\n"));
        // The ../ prefix makes Write place the files under Root/proxy rather than in the project,
        // in the path/@v/ layout of the module proxy protocol.
        var folder = $"../proxy/{path}/@v/";
        // list names the available versions and .info gives the version as JSON.
        _scan.Write(folder + "list", version + "\n");
        _scan.Write(folder + version + ".info", $"{{\"Version\":\"{version}\"}}");
        // Write returns the .mod file's full path; changing its extension names the archive beside
        // it, e.g. v1.0.0.mod becomes v1.0.0.zip.
        var zip = Path.ChangeExtension(_scan.Write(folder + version + ".mod", goMod), ".zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        // Files in a module zip sit under a path@version/ prefix; this zip holds only the go.mod.
        using var writer = new StreamWriter(archive.CreateEntry($"{path}@{version}/go.mod").Open());
        writer.Write(goMod);
    }

    /// <summary>
    /// Deletes the scan folder, proxy and caches included.
    /// </summary>
    public void Dispose() => _scan.Dispose();
}
