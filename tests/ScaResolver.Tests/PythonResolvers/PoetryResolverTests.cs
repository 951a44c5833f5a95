/*
 * Runs the Poetry resolver through ResolverScan on a locked project with main and dev
 * dependencies, using the system python3 with pip kept offline. The lock file is assembled from
 * Package entries, and the test checks that the lock itself is skipped while the pyproject.toml
 * result carries the whole tree with versions taken from the lock.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.Poetry;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.PythonResolvers;

public sealed class PoetryResolverTests : IDisposable
{
    /// <summary>
    /// A fresh scan folder per test; Dispose deletes it along with Poetry's cache and virtual
    /// environments.
    /// </summary>
    private readonly ResolverScan _scan = new(new PoetryRegistrarModule());

    public PoetryResolverTests()
    {
        // Debian's python3 has virtualenv; pip stays offline; Poetry keeps its files in the scan folder.
        _scan.UsePath("/usr/bin");
        // PIP_NO_INDEX keeps pip from reaching a package index.
        _scan.Arguments.EnvironmentVariables["PIP_NO_INDEX"] = "1";
        // Poetry's cache and the environments it creates go under Root, so nothing is left outside
        // the scan folder.
        _scan.Arguments.EnvironmentVariables["POETRY_CACHE_DIR"] = Path.Combine(_scan.Root, "poetry");
        _scan.Arguments.EnvironmentVariables["POETRY_VIRTUALENVS_PATH"] = Path.Combine(_scan.Root, "poetry", "venvs");
    }

    [Fact]
    public async Task LockedProjectResolvesWithDevDependencies()
    {
        _scan.Write("pyproject.toml", """
            [tool.poetry]
            name = "demo"
            version = "0.1.0"
            description = ""
            authors = []

            [tool.poetry.dependencies]
            python = "^3.8"
            liba = "1.0"

            [tool.poetry.dev-dependencies]
            libd = "2.0"
            """);
        // The lock pins liba 1.0 as main and libd 2.0 plus libe 1.2 as dev; libd's
        // [package.dependencies] table asks for libe >=1.0.
        _scan.Write("poetry.lock", string.Concat(
            Package("liba", "1.0", "main"),
            Package("libd", "2.0", "dev", "\n[package.dependencies]\nlibe = \">=1.0\"\n"),
            Package("libe", "1.2", "dev"),
            "[metadata]\nlock-version = \"1.1\"\npython-versions = \"^3.8\"\ncontent-hash = \"0\"\n\n",
            "[metadata.files]\nliba = []\nlibd = []\nlibe = []\n"));

        var results = await _scan.Resolve("pyproject.toml", "poetry.lock");

        // The lock file gets a Skip result of its own while its packages are reported under
        // pyproject.toml.
        Assert.Equal(DependencyResolverStatus.Skip, Assert.Single(results, r => r.PackageManagerFile == "poetry.lock").DependencyResolverStatus);
        var result = Assert.Single(results, r => r.PackageManagerFile == "pyproject.toml");
        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        var byName = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(["liba", "libd", "libe"], byName.Keys.Order());
        Assert.Equal(("1.0", true, false), (byName["liba"].Id.Version, byName["liba"].IsDirect, byName["liba"].IsDevelopment));
        Assert.Equal(("2.0", true, true), (byName["libd"].Id.Version, byName["libd"].IsDirect, byName["libd"].IsDevelopment));
        // libe comes only from libd's requirement, so it is not direct and is libd's single child.
        Assert.Equal(("1.2", false), (byName["libe"].Id.Version, byName["libe"].IsDirect));
        Assert.Equal("libe", Assert.Single(byName["libd"].Children).Name);
    }

    /// <summary>
    /// The dependencies text starts with a newline so its table header sits on its own line after
    /// python-versions, and the closing newline leaves a blank line before the next [[package]].
    /// </summary>
    private static string Package(string name, string version, string category, string dependencies = "") =>
        $"[[package]]\nname = \"{name}\"\nversion = \"{version}\"\ndescription = \"\"\ncategory = \"{category}\"\noptional = false\npython-versions = \"*\"\n{dependencies}\n";

    public void Dispose() => _scan.Dispose();
}
