using Peldera.SourceResolver.Carthage;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.AppleRubyResolvers;

public sealed class CarthageResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new CarthageRegistrarModule());

    public CarthageResolverTests()
    {
        // the commands and the fixture's tools keep their files in the scan folder
        _scan.Arguments.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(_scan.Root, "home")).FullName;
    }

    [Fact]
    public async Task CartfileResolvedResolvesGitPackagesThroughTheirOwnCartfileResolved()
    {
        // libb has no dependencies, so its one release gets an empty Cartfile.resolved; liba's
        // release 1.0 pins libb 2.0, which is where the expected child comes from.
        Repository("libb", ("2.0", ""));
        Repository("liba", ("1.0", $"git \"{Url("libb")}\" \"2.0\"\n"));
        // The Cartfile allows any 1.x of liba while the Cartfile.resolved pins 1.0; the Cartfile
        // result must be Skipped, and the dependencies come under Cartfile.resolved.
        _scan.Write("Cartfile", $"git \"{Url("liba")}\" ~> 1.0\n");
        _scan.Write("Cartfile.resolved", $"git \"{Url("liba")}\" \"1.0\"\n");

        var results = await _scan.Resolve("Cartfile");

        Assert.Equal(DependencyResolverStatus.Skipped, Assert.Single(results, r => r.PackageManagerFile == "Cartfile").DependencyResolverStatus);
        AssertTwoLevels(Assert.Single(results, r => r.PackageManagerFile == "Cartfile.resolved"), "liba", "1.0", "libb", "2.0");
    }

    [Fact]
    public async Task CartfileAloneFetchesTheHighestReleaseItsRequirementAllows()
    {
        // Only v1.2.0 pins libb, and old and new are never created, so libb as the child shows
        // v1.2.0 was read: ~> 1.0 rules out v2.0.0, and v1.2.0 is above v1.0.0.
        Repository("liba", ("v1.0.0", $"git \"{Url("old")}\" \"1.0\"\n"), ("v1.2.0", $"git \"{Url("libb")}\" \"2.0\"\n"),
            ("v2.0.0", $"git \"{Url("new")}\" \"3.0\"\n"));
        _scan.Write("Cartfile", $"git \"{Url("liba")}\" ~> 1.0\n");

        AssertTwoLevels(Assert.Single(await _scan.Resolve("Cartfile")), "liba", "1.0", "libb", "2.0");
    }

    [Fact]
    public async Task CheckedOutPackageIsReadFromCarthageCheckouts()
    {
        // No repository is created here, so liba's dependency on libb can only come from the
        // Cartfile.resolved under Carthage/Checkouts/liba.
        _scan.Write("Cartfile", $"git \"{Url("liba")}\"\n");
        _scan.Write("Cartfile.resolved", $"git \"{Url("liba")}\" \"1.0\"\n");
        _scan.Write("Carthage/Checkouts/liba/Cartfile.resolved", $"git \"{Url("libb")}\" \"2.0\"\n");

        var results = await _scan.Resolve("Cartfile");

        AssertTwoLevels(Assert.Single(results, r => r.PackageManagerFile == "Cartfile.resolved"), "liba", "1.0", "libb", "2.0");
    }

    [Fact]
    public async Task PackagesThatDependOnEachOtherAreWalkedOnce()
    {
        Repository("liba", ("1.0", $"git \"{Url("libb")}\" \"2.0\"\n"));
        Repository("libb", ("2.0", $"git \"{Url("liba")}\" \"1.0\"\n"));
        _scan.Write("Cartfile", $"git \"{Url("liba")}\" \"1.0\"\n");

        // WaitAsync bounds the resolution at two minutes, so a walk that loops on the liba-libb
        // cycle fails with a TimeoutException instead of hanging the run.
        var result = Assert.Single(await _scan.Resolve("Cartfile").WaitAsync(TimeSpan.FromMinutes(2)));

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal([Url("liba"), Url("libb")], result.Dependencies.Select(d => d.Id.Name).Order());
    }

    /// <summary>
    /// The URL is both the source written in a Cartfile and the dependency name the assertions
    /// expect.
    /// </summary>
    private string Url(string repository) => $"file://{_scan.Root}/repos/{repository}";

    /// <summary>A git repository under repos/ with one tagged commit per release, each holding the given Cartfile.resolved.</summary>
    private void Repository(string name, params (string Tag, string CartfileResolved)[] releases)
    {
        // The folder is created under Root and then addressed as ../repos/name, the same place
        // reached from the folder that Write and Run paths start in.
        var folder = $"../repos/{name}";
        Directory.CreateDirectory(Path.Combine(_scan.Root, "repos", name));
        _scan.Run(folder, "git", "init", "--quiet");
        foreach (var (tag, cartfileResolved) in releases)
        {
            _scan.Write($"{folder}/Cartfile.resolved", cartfileResolved);
            _scan.Run(folder, "git", "add", "-A");
            // The identity is passed with -c, so the commit does not rely on any git user settings
            // being present under the fresh HOME.
            _scan.Run(folder, "git", "-c", "user.name=tests", "-c", "user.email=tests@localhost", "commit", "--quiet", "-m", tag);
            _scan.Run(folder, "git", "tag", tag);
        }
    }

    private void AssertTwoLevels(DependencyResolutionResult result, string parent, string parentVersion, string child, string childVersion)
    {
        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // ToDictionary throws on a repeated name, so a package listed twice also fails the test.
        var byName = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal([Url(parent), Url(child)], byName.Keys.Order());
        Assert.Equal((parentVersion, true), (byName[Url(parent)].Id.Version, byName[Url(parent)].IsDirect));
        Assert.Equal((childVersion, false), (byName[Url(child)].Id.Version, byName[Url(child)].IsDirect));
        Assert.Equal(Url(child), Assert.Single(byName[Url(parent)].Children).Name);
    }

    public void Dispose() => _scan.Dispose();
}
