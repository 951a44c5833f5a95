using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.RubyGems;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.AppleRubyResolvers;

public sealed class RubyGemsResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new RubyGemsRegistrarModule());

    public RubyGemsResolverTests()
    {
        // the commands and the fixture's tools keep their files in the scan folder
        _scan.Arguments.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(_scan.Root, "home")).FullName;
    }

    [Fact]
    public async Task GemfileLockResolvesThreeLevels()
    {
        _scan.Write("Gemfile", "source 'https://rubygems.org'\ngem 'alpha', '1.0.0'\n");
        _scan.Write("Gemfile.lock", """
            GEM
              remote: https://rubygems.org/
              specs:
                alpha (1.0.0)
                  beta (~> 2.0)
                beta (2.1.0)
                  gamma
                gamma (0.3.0)

            PLATFORMS
              ruby

            DEPENDENCIES
              alpha (= 1.0.0)

            BUNDLED WITH
               2.3.15
            """);

        // Passing the lock as well still gives a single result, the Gemfile's.
        AssertChain(Assert.Single(await _scan.Resolve("Gemfile", "Gemfile.lock")));
    }

    [Fact]
    public async Task GemfileWithoutLockResolvesThroughBundlerLock()
    {
        Gem("alpha", "1.0.0", "beta", "~> 2.0");
        Gem("beta", "2.1.0", "gamma", ">= 0");
        Gem("gamma", "0.3.0");
        // The index is generated after all three gems are built, so it covers each of them and
        // lets the gems folder serve as the Gemfile's source.
        _scan.Run("../gems", "gem", "generate_index", "--directory", ".");
        _scan.Write("Gemfile", $"source 'file://{_scan.Root}/gems'\ngem 'alpha', '1.0.0'\n");

        AssertChain(Assert.Single(await _scan.Resolve("Gemfile")));
        // GetFiles looks only at the project's top level; there the Gemfile must be the only file
        // left, so no lock is kept in the project.
        Assert.Equal(["Gemfile"], Directory.GetFiles(_scan.Project).Select(Path.GetFileName));
    }

    [Fact]
    public async Task UnparsableGemfileLockFailsTheManifest()
    {
        _scan.Write("Gemfile", "gem 'alpha'\n");
        // orphan is indented six spaces, the depth of a spec's own dependency lines, with no spec
        // line above it.
        _scan.Write("Gemfile.lock", "GEM\n  remote: https://rubygems.org/\n  specs:\n      orphan (1.0)\n");

        var result = Assert.Single(await _scan.Resolve("Gemfile"));

        Assert.Equal(DependencyResolverStatus.FailedToProcessLockFile, result.DependencyResolverStatus);
        Assert.Empty(result.Dependencies);
    }

    private static void AssertChain(DependencyResolutionResult result)
    {
        Assert.Equal(("Gemfile", DependencyResolverStatus.Success), (result.PackageManagerFile, result.DependencyResolverStatus));
        var byName = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(["alpha", "beta", "gamma"], byName.Keys.Order());
        Assert.Equal(("1.0.0", true), (byName["alpha"].Id.Version, byName["alpha"].IsDirect));
        // beta must be alpha's only child, and it is not direct because only alpha is named in the
        // Gemfile and in DEPENDENCIES.
        Assert.Equal(("beta", false), (Assert.Single(byName["alpha"].Children).Name, byName["beta"].IsDirect));
        Assert.Equal(("gamma", "0.3.0"), (Assert.Single(byName["beta"].Children).Name, byName["gamma"].Id.Version));
    }

    /// <summary>Builds a gem into the test's local gem source (gems/gems, indexed by `gem generate_index`).</summary>
    private void Gem(string name, string version, string? dependency = null, string? requirement = null)
    {
        Directory.CreateDirectory(Path.Combine(_scan.Root, "gems", "gems"));
        _scan.Write($"../gems/src/{name}/lib/{name}.rb", "");
        // For example, Gem("beta", "2.1.0", "gamma", ">= 0") adds s.add_dependency 'gamma', '>=
        // 0'; with no dependency, that line is left empty.
        _scan.Write($"../gems/src/{name}/{name}.gemspec", $$"""
            Gem::Specification.new do |s|
              s.name = '{{name}}'; s.version = '{{version}}'; s.summary = '{{name}}'; s.authors = ['tests']; s.files = ['lib/{{name}}.rb']
              {{(dependency == null ? "" : $"s.add_dependency '{dependency}', '{requirement}'")}}
            end
            """);
        // Run from gems/src/name, the output path ../../gems/name-version.gem lands in
        // Root/gems/gems, the folder created above.
        _scan.Run($"../gems/src/{name}", "gem", "build", $"{name}.gemspec", "--output", $"../../gems/{name}-{version}.gem");
    }

    public void Dispose() => _scan.Dispose();
}
