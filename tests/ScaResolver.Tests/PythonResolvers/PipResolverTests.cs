/*
 * Runs the pip resolver, wired up by ResolverScan, over requirements.txt and pyproject.toml files
 * with the system python3 and an offline wheelhouse of handmade wheels. The constructor points pip
 * at that wheelhouse only and fills it with wheels for the resolver's tools, the system's bundled
 * wheels and four test packages, where liba requires libc. Each test writes a manifest, resolves
 * it and checks the tree, mostly with AssertTree. The tests cover full resolution, pyproject
 * dependencies and dev extras, a requirement pip cannot find, quick analysis without pip, and
 * requirements files that include each other.
 */
using System.IO.Compression;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Pip;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.PythonResolvers;

public sealed class PipResolverTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own scan folder, wheelhouse
    /// and arguments, removed again by Dispose.
    /// </summary>
    private readonly ResolverScan _scan = new(new PipRegistrarModule());
    private readonly string _wheelhouse;

    public PipResolverTests()
    {
        // Debian's python3 has virtualenv; pip works offline from the test's wheelhouse only.
        _wheelhouse = Directory.CreateDirectory(Path.Combine(_scan.Root, "wheels")).FullName;
        _scan.UsePath("/usr/bin");
        // PIP_NO_INDEX stops pip from querying a package index and PIP_FIND_LINKS makes it look
        // for distributions in the wheelhouse, so every install must come from wheels written
        // here.
        _scan.Arguments.EnvironmentVariables["PIP_NO_INDEX"] = "1";
        _scan.Arguments.EnvironmentVariables["PIP_FIND_LINKS"] = _wheelhouse;
        // the resolver's own tools, as stand-in wheels, plus the build tools Debian ships as wheels
        Wheel("pipdeptree", "2.3.1", stubPackage: "pipdeptree");
        Wheel("graphviz", "0.20.1", stubPackage: "graphviz");
        Wheel("importlib_metadata", "6.0.0", stubPackage: "importlib_metadata");
        // Copies the system's bundled wheels in, so the build tools they provide can be installed
        // without an index.
        foreach (var wheel in Directory.GetFiles("/usr/share/python-wheels", "*.whl"))
            File.Copy(wheel, Path.Combine(_wheelhouse, Path.GetFileName(wheel)));
        // liba 1.0 requires libc>=1.0 and libc 1.1 is the only version on offer, so the expected
        // tree is liba with child libc 1.1, with libb and libd as leaves.
        Wheel("liba", "1.0", ["libc>=1.0"]);
        Wheel("libb", "2.0");
        Wheel("libc", "1.1");
        Wheel("libd", "1.0");
    }

    [Fact]
    public async Task RequirementsFileResolvesToTheInstalledTree()
    {
        // The trailing comment after libb must be ignored for the line to install.
        _scan.Write("requirements.txt", "liba==1.0\nlibb  # comment\n");

        var result = Assert.Single(await _scan.Resolve("requirements.txt"));

        Assert.Equal(DependencyResolverStatus.SUCCESS, result.DependencyResolverStatus);
        Assert.Equal("requirements.txt", result.PackageManagerFile);
        // libc is only reached through liba here, so it must not be marked direct.
        AssertTree(result.Dependencies, libcIsDirect: false);
    }

    [Fact]
    public async Task PyProjectWithoutPoetryResolvesTheProjectRequirements()
    {
        _scan.Write("app/pyproject.toml", """
            [build-system]
            requires = ["setuptools"]
            build-backend = "setuptools.build_meta"

            [project]
            name = "demo"
            version = "0.1"
            dependencies = ["liba==1.0", "libb", "libc"]

            [project.optional-dependencies]
            dev = ["libd"]
            """);

        var result = Assert.Single(await _scan.Resolve("app/pyproject.toml"));

        Assert.Equal(DependencyResolverStatus.SUCCESS, result.DependencyResolverStatus);
        // libd appears only in the dev optional-dependencies group and is expected as a direct
        // development dependency.
        var libd = Assert.Single(result.Dependencies, d => d.Id.Name == "libd");
        Assert.True(libd.IsDirect && libd.IsDevelopment);
        // libc sits under liba in the tree; the project's metadata makes it direct too
        AssertTree(result.Dependencies.Where(d => d != libd), libcIsDirect: true);
    }

    [Fact]
    public async Task RequirementPipCannotFindFailsTheFile()
    {
        _scan.Write("requirements.txt", "liba==1.0\nnotthere==9.9\n");

        var result = Assert.Single(await _scan.Resolve("requirements.txt"));

        Assert.Equal(DependencyResolverStatus.FailedToResolve, result.DependencyResolverStatus);
        // With partial results off in the scan arguments, the failed file is expected to carry no
        // dependencies.
        Assert.Equal("Pip package manager failed - Pip package manager failed", result.Message);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public async Task QuickAnalysisReadsThePinnedRequirementsWithoutPip()
    {
        _scan.Arguments.UseQuickAnalysis = true;
        // Quick analysis keeps only the exact pin: liba with its extra and marker stripped becomes
        // liba 1.0, libb>=2 has no fixed version and is dropped, and the -r line adds nothing
        // since other.txt does not exist.
        _scan.Write("requirements.txt", "liba[extra]==1.0 ; python_version > '3'\nlibb>=2\n-r other.txt\n");

        var result = Assert.Single(await _scan.Resolve("requirements.txt"));

        var dependency = Assert.Single(result.Dependencies);
        Assert.Equal(("liba", "1.0", true), (dependency.Id.Name, dependency.Id.Version, dependency.IsDirect));
    }

    [Fact]
    public async Task RequirementsFilesThatReferToEachOtherAreEachReadOnce()
    {
        _scan.Arguments.UseQuickAnalysis = true;
        _scan.Write("requirements.txt", "liba==1.0\n-r other.txt\n");
        _scan.Write("other.txt", "libb==2.0\n-r requirements.txt\n");

        // Each file includes the other; the one-minute WaitAsync throws a TimeoutException rather
        // than letting an endless include loop hang the run.
        var results = await _scan.Resolve("requirements.txt", "other.txt").WaitAsync(TimeSpan.FromMinutes(1));

        // Each file's result lists only its own lines; the included file's packages are not copied
        // into the including one.
        Assert.Equal(["other.txt:libb", "requirements.txt:liba"],
            results.SelectMany(r => r.Dependencies.Select(d => $"{r.PackageManagerFile}:{d.Id.Name}")).Order());
    }

    private static void AssertTree(IEnumerable<ResolvedDependencyV1> dependencies, bool libcIsDirect)
    {
        // ToDictionary throws on a repeated name, so each package must appear once at the top
        // level.
        var byName = dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(["liba", "libb", "libc"], byName.Keys.Order());
        Assert.True(byName["liba"].IsDirect && byName["libb"].IsDirect);
        Assert.Equal(libcIsDirect, byName["libc"].IsDirect);
        var child = Assert.Single(byName["liba"].Children);
        Assert.Equal(("libc", "1.1"), (child.Name, child.Version));
        Assert.Empty(byName["libb"].Children);
    }

    /// <summary>Writes a pure-Python wheel; <paramref name="stubPackage"/> names a stubs/ folder whose files it packs.</summary>
    private void Wheel(string name, string version, string[]? requires = null, string? stubPackage = null)
    {
        // The file name follows the wheel convention of name, version and python, abi and platform
        // tags, e.g. liba-1.0-py3-none-any.whl for a pure Python 3 wheel.
        using var zip = ZipFile.Open(Path.Combine(_wheelhouse, $"{name}-{version}-py3-none-any.whl"), ZipArchiveMode.Create);
        var stubFolder = stubPackage == null ? null : ResolverScan.RepositoryPath(Path.Combine("stubs", stubPackage));
        // Packs every .py file under the stubs folder at its path relative to that folder; without
        // a stubs folder the wheel gets only an empty name/__init__.py so the package is
        // importable.
        foreach (var file in stubFolder == null ? [] : Directory.GetFiles(stubFolder, "*.py", SearchOption.AllDirectories))
            Entry(zip, Path.GetRelativePath(stubFolder!, file), File.ReadAllText(file));
        if (stubFolder == null)
            Entry(zip, $"{name}/__init__.py", "");
        var info = $"{name}-{version}.dist-info/";
        // Each requirement becomes a Requires-Dist line, which is how pip learns that liba needs
        // libc.
        Entry(zip, info + "METADATA", $"Metadata-Version: 2.1\nName: {name}\nVersion: {version}\n"
            + string.Concat((requires ?? []).Select(r => $"Requires-Dist: {r}\n")));
        Entry(zip, info + "WHEEL", "Wheel-Version: 1.0\nGenerator: tests\nRoot-Is-Purelib: true\nTag: py3-none-any\n");
        Entry(zip, info + "RECORD", "");
    }

    private static void Entry(ZipArchive zip, string path, string content)
    {
        // Zip entry names use forward slashes, so backslashes from GetRelativePath are converted.
        // Disposing the writer closes the entry before the next one is created, as a ZipArchive in
        // Create mode allows only one open entry.
        using var writer = new StreamWriter(zip.CreateEntry(path.Replace('\\', '/')).Open());
        writer.Write(content);
    }

    /// <summary>
    /// Deletes the whole scan folder, wheelhouse included.
    /// </summary>
    public void Dispose() => _scan.Dispose();
}
