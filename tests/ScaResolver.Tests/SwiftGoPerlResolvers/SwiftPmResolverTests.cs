/*
 * Exercises the SwiftPm resolver through a ResolverScan built on SwiftPmRegistrarModule. Each test
 * writes manifest files into the scan, resolves them, and checks the status, module type and
 * dependency coordinates. One Package.resolved fixture serves both the lockfile-only path and the
 * Package.swift path; the latter runs against the stub under stubs/swift. xUnit builds a fresh
 * instance per test, so each test gets its own scan and Dispose releases it.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.SwiftPm;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.SwiftGoPerlResolvers;

public sealed class SwiftPmResolverTests : IDisposable
{
    private const string PackageResolved = """
        {
          "pins" : [
            { "identity" : "swift-log", "kind" : "remoteSourceControl", "location" : "https://github.com/apple/swift-log.git",
              "state" : { "revision" : "532d8b5", "version" : "1.5.3" } },
            { "identity" : "alamofire", "kind" : "remoteSourceControl", "location" : "git@github.com:Alamofire/Alamofire.git",
              "state" : { "revision" : "f0f1b5f", "version" : "5.8.1" } }
          ],
          "version" : 2
        }
        """;

    private readonly ResolverScan _scan = new(new SwiftPmRegistrarModule());

    [Fact]
    public async Task PackageResolvedAloneResolvesItsPinsWithoutSwift()
    {
        // The path holds only the scan root with the system path dropped, so this resolution must
        // succeed from the lockfile alone.
        _scan.UsePath(_scan.Root, keepSystemPath: false);
        _scan.Write("app/Package.resolved", PackageResolved);

        var result = Assert.Single(await _scan.Resolve("app/Package.resolved"));

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.SwiftPm, result.ResolvingModuleType);
        // Order() sorts the tuples so the assertion does not depend on pin order; every pin counts
        // as direct.
        Assert.Equal([("Alamofire:Alamofire", "5.8.1", true), ("apple:swift-log", "1.5.3", true)],
            result.Dependencies.Select(d => (d.Id.Name, d.Id.Version, d.IsDirect)).Order());
    }

    [Fact]
    public async Task PackageSwiftResolvesThroughShowDependencies()
    {
        _scan.UsePath(ResolverScan.RepositoryPath("stubs/swift"));
        _scan.Write("Package.swift", """
            // swift-tools-version:5.5
            import PackageDescription
            let package = Package(name: "App",
                dependencies: [.package(url: "https://github.com/apple/swift-log.git", from: "1.5.0")],
                targets: [.target(name: "App"), .testTarget(name: "AppTests", dependencies: ["App"])])
            """);
        _scan.Write("Package.resolved", PackageResolved);

        // With Package.swift beside Package.resolved, the lockfile is reported ShouldNotBeResolved
        // and the manifest carries the result.
        var results = await _scan.Resolve("Package.swift", "Package.resolved");

        Assert.Equal(DependencyResolverStatus.ShouldNotBeResolved,
            Assert.Single(results, r => r.PackageManagerFile == "Package.resolved").DependencyResolverStatus);
        var result = Assert.Single(results, r => r.PackageManagerFile == "Package.swift");
        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // Alamofire appears although the manifest declares only swift-log, so the list is not just
        // the manifest's declared packages.
        Assert.Equal(["Alamofire:Alamofire", "apple:swift-log"], result.Dependencies.Select(d => d.Id.Name).Order());
        Assert.All(result.Dependencies, d => Assert.True(d.IsDirect));
        // swift needs the targets' folders; the executor makes them before it runs
        Assert.True(Directory.Exists(Path.Combine(_scan.Project, "Sources", "App")));
        Assert.True(Directory.Exists(Path.Combine(_scan.Project, "Tests", "AppTests")));
    }

    [Fact]
    public async Task MalformedPackageResolvedFailsTheFile()
    {
        // Truncated JSON must surface as a DependencyResolutionFailure with a generic message
        // naming the file and no partial dependencies.
        _scan.Write("Package.resolved", "{ \"pins\": [ { \"identity\": 1 ");

        var result = Assert.Single(await _scan.Resolve("Package.resolved"));

        Assert.Equal(DependencyResolverStatus.DependencyResolutionFailure, result.DependencyResolverStatus);
        Assert.Equal("Unexpected error resolving dependencies by Package.resolved", result.Message);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public async Task PackageSwiftWithoutSwiftIsReportedAsNotAvailable()
    {
        // Same stripped path as the lockfile test, but a manifest cannot be resolved without
        // swift, so the status is SwiftPmIsNotAvailable rather than a failure.
        _scan.UsePath(_scan.Root, keepSystemPath: false);
        _scan.Write("Package.swift", "// swift-tools-version:5.5\n");

        var result = Assert.Single(await _scan.Resolve("Package.swift"));

        Assert.Equal(DependencyResolverStatus.SwiftPmIsNotAvailable, result.DependencyResolverStatus);
    }

    public void Dispose() => _scan.Dispose();
}
