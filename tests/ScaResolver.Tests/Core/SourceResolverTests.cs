/*
 * Scans folders through CoreScan and checks what the scan core makes of them. It covers one result
 * per manifest for pnpm, Poetry, Bundler, Swift and packages.config, SHA-1 fingerprints of every
 * file, reuse of an earlier results file, exclude patterns, archive extraction, a resolver failing
 * on one file, quick analysis of lock files, and a temporary folder that cannot be made. Each test
 * instance owns a new CoreScan, so its folder and arguments start fresh and are removed in
 * Dispose.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.TempFolderManagement;
using Xunit;

namespace ScaResolver.Tests.Core;

public sealed class SourceResolverTests : IDisposable
{
    /// <summary>
    /// A pnpm v9 lock with one direct dependency, debug 4.3.4, which depends on ms 2.1.2; resolving
    /// it gives both names.
    /// </summary>
    private const string PnpmLock = """
        lockfileVersion: '9.0'

        importers:

          .:
            dependencies:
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
        """;

    private readonly CoreScan _scan = new();

    public void Dispose() => _scan.Dispose();

    [Fact]
    public async Task Scans_every_manifest_of_the_folder_and_fingerprints_its_files()
    {
        // Six package managers plus README.md; only the pyproject.toml and poetry.lock pair is
        // expected to yield a result for each of its two files.
        _scan.Write("web/pnpm-lock.yaml", PnpmLock);
        _scan.Write("py/pyproject.toml", """
            [tool.poetry]
            name = "demo"
            version = "0.1.0"
            description = ""
            authors = []

            [tool.poetry.dependencies]
            python = "^3.8"
            liba = "1.0"
            """);
        _scan.Write("py/poetry.lock",
            "[[package]]\nname = \"liba\"\nversion = \"1.0\"\ndescription = \"\"\ncategory = \"main\"\noptional = false\npython-versions = \"*\"\n\n" +
            "[metadata]\nlock-version = \"1.1\"\npython-versions = \"^3.8\"\ncontent-hash = \"0\"\n\n[metadata.files]\nliba = []\n");
        _scan.Write("ruby/Gemfile", "source 'https://rubygems.org'\ngem 'alpha', '1.0.0'\n");
        _scan.Write("ruby/Gemfile.lock",
            "GEM\n  remote: https://rubygems.org/\n  specs:\n    alpha (1.0.0)\n      beta\n    beta (2.1.0)\n\n" +
            "PLATFORMS\n  ruby\n\nDEPENDENCIES\n  alpha (= 1.0.0)\n");
        _scan.Write("swift/Package.resolved", """
            { "pins" : [ { "identity" : "swift-log", "kind" : "remoteSourceControl", "location" : "https://github.com/apple/swift-log.git",
                           "state" : { "revision" : "532d8b5", "version" : "1.5.3" } } ], "version" : 2 }
            """);
        _scan.Write("net/packages.config", """<packages><package id="Newtonsoft.Json" version="12.0.3" targetFramework="net472" /></packages>""");
        _scan.Write("README.md", "hello");

        var result = await _scan.Scan();

        var byFile = result.DependencyResolutionResults.ToDictionary(r => r.PackageManagerFile);
        // Keys are paths relative to Root with forward slashes; README.md and ruby/Gemfile.lock
        // give no entry of their own.
        Assert.Equal(["net/packages.config", "py/poetry.lock", "py/pyproject.toml", "ruby/Gemfile", "swift/Package.resolved", "web/pnpm-lock.yaml"],
            byFile.Keys.Order());
        Assert.All(byFile.Keys.Where(file => file != "py/poetry.lock"),
            file => Assert.Equal(DependencyResolverStatus.Success, byFile[file].DependencyResolverStatus));
        Assert.Equal(["Newtonsoft.Json"], Names(byFile["net/packages.config"]));
        // beta is listed as a dependency of alpha under the lock file's specs.
        Assert.Equal(["alpha", "beta"], Names(byFile["ruby/Gemfile"]));
        // The expected name pairs apple, the owner in the location URL, with the identity
        // swift-log.
        Assert.Equal(["apple:swift-log"], Names(byFile["swift/Package.resolved"]));
        Assert.Equal(["debug", "ms"], Names(byFile["web/pnpm-lock.yaml"]));
        Assert.Equal(["liba"], Names(byFile["py/pyproject.toml"]));
        // poetry.lock is listed, but pyproject.toml resolves the project, so the lock file itself
        // is marked ShouldNotBeResolved.
        Assert.Equal(DependencyResolverStatus.ShouldNotBeResolved, byFile["py/poetry.lock"].DependencyResolverStatus);

        var readme = Assert.Single(result.AnalyzedFiles, f => f.RelativePath == "README.md");
        // The fingerprint is the lowercase hex SHA-1 of the file's UTF-8 bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes("hello"))), Assert.Single(readme.Fingerprints).Value);
        // Every written file counts, manifests and README alike: eight in total.
        Assert.Equal(8, result.AnalyzedFiles.Count);
        Assert.Equal(_scan.Root, result.ScanMetadata.ScanPath);
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), _scan.Arguments.InternalExecutionId)), "the scan's temporary folder is removed");
    }

    [Fact]
    public async Task Returns_the_results_file_of_an_earlier_scan_instead_of_resolving()
    {
        _scan.Write("web/pnpm-lock.yaml", PnpmLock);
        var earlier = new DependencyResolutionResult([new ResolvedDependencyV1("left-pad", "1.3.0", true, false, ResolvingModuleType.Npm, false, false)])
        {
            PackageManagerFile = "package.json",
            DependencyResolverStatus = DependencyResolverStatus.Success,
            ResolvingModuleType = ResolvingModuleType.Npm
        };
        // A results file under Root, at the name ScaResolverConstants.DependencyResults, is
        // returned as the scan's result, so the pnpm lock is ignored and no files are analyzed.
        _scan.Write(ScaResolverConstants.DependencyResults,
            JsonConvert.SerializeObject(new SourceResolverResult { DependencyResolutionResults = [earlier] }));

        var result = await _scan.Scan();

        var only = Assert.Single(result.DependencyResolutionResults);
        Assert.Equal("package.json", only.PackageManagerFile);
        Assert.Equal("left-pad", Assert.Single(only.Dependencies).Id.Name);
        Assert.Empty(result.AnalyzedFiles);
    }

    [Fact]
    public async Task Leaves_out_a_manifest_matching_an_exclude_pattern()
    {
        _scan.Write("kept/pnpm-lock.yaml", PnpmLock);
        _scan.Write("skipped/pnpm-lock.yaml", PnpmLock);
        // The pattern is set after the files are written and before the scan, and it matches any
        // path containing "skipped".
        _scan.Arguments.ExcludePatterns = new ScanFilePattern("*skipped*");

        var result = await _scan.Scan();

        Assert.Equal("kept/pnpm-lock.yaml", Assert.Single(result.DependencyResolutionResults).PackageManagerFile);
        Assert.DoesNotContain(result.AnalyzedFiles, f => f.RelativePath.StartsWith("skipped"));
    }

    [Fact]
    public async Task Scans_the_manifests_inside_an_archive_and_removes_what_it_extracted()
    {
        // A zip holding the one entry app/pnpm-lock.yaml; zip is one of the archive types in
        // ExtractArchives.
        using (var archive = ZipFile.Open(Path.Combine(_scan.Root, "bundle.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("app/pnpm-lock.yaml").Open()))
        {
            writer.Write(PnpmLock);
        }

        var result = await _scan.Scan();

        var extracted = Assert.Single(result.DependencyResolutionResults);
        // Extracted files appear under a folder named after the archive without its extension,
        // here bundle.
        Assert.Equal("bundle/app/pnpm-lock.yaml", extracted.PackageManagerFile);
        Assert.Equal(["debug", "ms"], Names(extracted));
        // The extraction folder is removed once the scan ends.
        Assert.False(Directory.Exists(Path.Combine(_scan.Root, "bundle")));
    }

    [Fact]
    public async Task Reports_a_manifest_its_resolver_fails_on_without_failing_the_scan()
    {
        _scan.Write("good/pnpm-lock.yaml", PnpmLock);
        // The flow sequence is never closed, so this file is not valid YAML.
        _scan.Write("bad/pnpm-lock.yaml", "lockfileVersion: '9.0'\nimporters: [not, a, map\n");

        var result = await _scan.Scan();

        var byFile = result.DependencyResolutionResults.ToDictionary(r => r.PackageManagerFile);
        Assert.Equal(DependencyResolverStatus.Success, byFile["good/pnpm-lock.yaml"].DependencyResolverStatus);
        Assert.Equal(DependencyResolverStatus.InvalidFile, byFile["bad/pnpm-lock.yaml"].DependencyResolverStatus);
        // The failed file is still reported, with status InvalidFile and no dependencies.
        Assert.Empty(byFile["bad/pnpm-lock.yaml"].Dependencies);
    }

    [Fact]
    public async Task Leaves_lock_files_to_the_quick_analyzers_unless_the_scan_asks_for_quick_analysis()
    {
        // One line per dependency, in the form group:name:version=configurations; the "empty="
        // line names no dependency.
        _scan.Write("gradle.lockfile", "com.example:liba:1.0=compileClasspath\nempty=\n");

        var fullScan = await _scan.Scan();
        // The same folder is scanned a second time, now with quick analysis turned on.
        _scan.Arguments.UseQuickAnalysis = true;
        var quickScan = await _scan.Scan();

        Assert.Empty(fullScan.DependencyResolutionResults);
        var quick = Assert.Single(quickScan.DependencyResolutionResults);
        Assert.Equal("gradle.lockfile", quick.PackageManagerFile);
        Assert.Equal(["com.example:liba"], Names(quick));
    }

    [Fact]
    public async Task Stops_with_a_temporary_folder_error_when_the_folder_cannot_be_made()
    {
        _scan.Write("web/pnpm-lock.yaml", PnpmLock);
        // The id is an absolute path inside a file that already exists, so no folder can be
        // created at that place.
        _scan.Arguments.InternalExecutionId = Path.Combine(_scan.Write("not-a-folder", string.Empty), "scan");

        var exception = await Assert.ThrowsAsync<TempFolderCreationException>(_scan.Scan);

        Assert.Contains(_scan.Arguments.InternalExecutionId, exception.Message);
    }

    /// <summary>
    /// Names are sorted, so the assertions do not depend on the order the resolvers produce.
    /// </summary>
    private static IEnumerable<string> Names(DependencyResolutionResult result) =>
        result.Dependencies.Select(d => d.Id.Name).Order();
}
