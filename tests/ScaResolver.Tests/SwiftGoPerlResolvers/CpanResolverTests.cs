/*
 * Runs the CPAN resolver through ResolverScan on a cpanfile with a carton snapshot, checking the
 * reported tree and the result when carton cannot be found. The constructor writes both files for
 * every test; one test resolves them with the system PATH, the other narrows PATH to the scan
 * root.
 */
using Peldera.SourceResolver.Cpan;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.SwiftGoPerlResolvers;

public sealed class CpanResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new CpanRegistrarModule());

    public CpanResolverTests()
    {
        _scan.Write("cpanfile", "requires 'Plack', '1.0047';\nrequires 'Try::Tiny';\n");
        // The snapshot lists three distributions: Plack requires HTTP::Message, which
        // HTTP-Message-6.18 provides, and Try-Tiny requires only perl.
        _scan.Write("cpanfile.snapshot", """
            # carton snapshot format: version 1.0
            DISTRIBUTIONS
              HTTP-Message-6.18
                pathname: O/OA/OALDERS/HTTP-Message-6.18.tar.gz
                provides:
                  HTTP::Message 6.18
                requirements:
                  ExtUtils::MakeMaker 0
              Plack-1.0047
                pathname: M/MI/MIYAGAWA/Plack-1.0047.tar.gz
                provides:
                  Plack 1.0047
                requirements:
                  HTTP::Message 5.814
              Try-Tiny-0.31
                pathname: E/ET/ETHER/Try-Tiny-0.31.tar.gz
                provides:
                  Try::Tiny 0.31
                requirements:
                  perl 5.006

            """);
    }

    [Fact]
    public async Task CpanfileWithSnapshotResolvesThroughCartonTree()
    {
        var results = await _scan.Resolve("cpanfile", "cpanfile.snapshot");

        // The snapshot gets a Skipped result; the dependencies are reported under cpanfile.
        Assert.Equal(DependencyResolverStatus.Skipped,
            Assert.Single(results, r => r.PackageManagerFile == "cpanfile.snapshot").DependencyResolverStatus);
        var result = Assert.Single(results, r => r.PackageManagerFile == "cpanfile");
        Assert.Equal(DependencyResolverStatus.ResolutionSucceed, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Cpan, result.ResolvingModuleType);
        var byName = result.Dependencies.ToDictionary(d => d.Id.Name);
        // Packages are named by distribution (HTTP-Message), not by module (HTTP::Message), and
        // take the snapshot's versions: 6.18 although Plack asks for 5.814.
        Assert.Equal(["HTTP-Message", "Plack", "Try-Tiny"], byName.Keys.Order());
        Assert.Equal(("1.0047", true), (byName["Plack"].Id.Version, byName["Plack"].IsDirect));
        Assert.Equal(("0.31", true), (byName["Try-Tiny"].Id.Version, byName["Try-Tiny"].IsDirect));
        Assert.Equal(("6.18", false), (byName["HTTP-Message"].Id.Version, byName["HTTP-Message"].IsDirect));
        var child = Assert.Single(byName["Plack"].Children);
        Assert.Equal(("HTTP-Message", "6.18"), (child.Name, child.Version));
        // Try-Tiny's perl requirement does not become a child.
        Assert.Empty(byName["Try-Tiny"].Children);
    }

    [Fact]
    public async Task CpanfileWithoutCartonIsReportedAsNotInstalled()
    {
        // PATH holds only the scan root, so no carton command can be found.
        _scan.UsePath(_scan.Root, keepSystemPath: false);

        var result = Assert.Single(await _scan.Resolve("cpanfile"));

        Assert.Equal(DependencyResolverStatus.ResolverNotInstalled, result.DependencyResolverStatus);
        Assert.Equal("Carton is not available.", result.Message);
    }

    public void Dispose() => _scan.Dispose();
}
