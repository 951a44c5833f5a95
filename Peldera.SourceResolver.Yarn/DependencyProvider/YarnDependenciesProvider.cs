/*
 * Builds the dependency graph of a Yarn project from its yarn.lock and package.json files and
 * feeds it to an IDependencyResolutionService. ParseYarnLockFile first has the lock strategy parse
 * yarn.lock into entries keyed by their comma-joined specifiers. It then gathers "name@range" keys
 * from the root package.json and from every workspace file, and marks production entries and then
 * development entries by walking each entry's dependency list. Finally it registers each lock
 * entry together with its direct children. The marking flags live on the shared
 * YarnPackageLockDependency objects, so the prod pass must run before the dev pass, which skips
 * anything already marked prod.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Yarn.Services;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

/// <inheritdoc />
public sealed class YarnDependenciesProvider : IYarnDependenciesProvider
{
    private readonly IJsonFileParser _jsonParser;
    private readonly IFileSystem _fileSystem;
    private readonly IYarnLockStrategy _yarnLockStrategy;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Taken once in the constructor; its combined scan token is what cancels the package.json
    /// read.
    /// </summary>
    private readonly CancellationTokenContext _cancellationToken;

    /// <summary>
    /// Defines the <see cref="YarnDependenciesProvider" />. <see cref="PackageKeyRegex"/> finds package name and version in package key.
    /// NOTE: The last group doesn't influence match result in any way.
    /// </summary>
    private static readonly Regex PackageKeyRegex = new("(?<package>@?.*?)@(?<repo>.*#)?(?<version>.*)", RegexOptions.Compiled);

    /// <summary>
    /// Initializes a new instance of the <see cref="YarnDependenciesProvider"/> class.
    /// </summary>
    public YarnDependenciesProvider (IJsonFileParser jsonParser,
        IFileSystem fileSystem,
        IYarnLockStrategy yarnLockStrategy,
        IExtendedLogger logger,
        ICancellationTokenProvider cancellationTokenProvider
    )
    {
        _jsonParser = jsonParser;
        _fileSystem = fileSystem;
        _yarnLockStrategy = yarnLockStrategy;
        _logger = logger;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, YarnPackageLockDependency>> ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService,
        string dirPath,
        IReadOnlySet<WorkspaceFile> workspaceFiles
    )
    {
        // Lock entries are flagged in place before registration, so IsDirect, IsProd and
        // IsDevelopment are already set when CreateDependencies reads them.
        var dependencies = await GetDependenciesById(dirPath, workspaceFiles);
        CreateDependencies(dependencyResolutionService, dependencies);
        return dependencies;
    }

    /// <summary>
    /// Gets the dependencies by identifier.
    /// </summary>
    /// <param name="dirPath">The dir path.</param>
    private async Task<Dictionary<string, YarnPackageLockDependency>> GetDependenciesById(string dirPath, IReadOnlySet<WorkspaceFile> workspacesFiles)
    {
        // Throws before any file access when the path is null, empty or whitespace; yarn.lock and
        // package.json are both read directly from this directory.
        Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
        var lockFile = _fileSystem.Path.Combine(dirPath, "yarn.lock");
        var dependencies = _yarnLockStrategy.ParseFile(lockFile);
        var packageJsonPath = _fileSystem.Path.Combine(dirPath, "package.json");
        var content = await _fileSystem.ReadFileAsync(packageJsonPath, _logger, _cancellationToken.ScanCombinedCancellationToken);
        var dependencyFile = _jsonParser.ParseString<PackageJsonDto>(content);
        var (prodKeys, devKeys) = GetPackageKeys(dependencyFile, workspacesFiles);
        // Prod marking must come first, because MarkDevPackages skips entries already flagged
        // prod, so a package reachable from both sides ends up prod only.
        MarkProdPackages(prodKeys, dependencies, true);
        MarkDevPackages(devKeys, dependencies, true);
        return dependencies;
    }

    private (IReadOnlyCollection<string> ProdPackageKeys, IReadOnlyCollection<string> DevPackageKeys) GetPackageKeys(
        PackageJsonDto originalPackageJson,
        IReadOnlySet<WorkspaceFile> workspacesFiles)
    {
        // The sets drop duplicate keys, so a specifier declared by the root and by several
        // workspaces is marked only once per pass.
        var prodPackageKeys = new HashSet<string>();
        var devPackageKeys = new HashSet<string>();
        prodPackageKeys.UnionWith(ConvertToPackageKeys(originalPackageJson.Dependencies));
        devPackageKeys.UnionWith(ConvertToPackageKeys(originalPackageJson.DevDependencies));
        foreach (var workspaceFile in workspacesFiles)
        {
            var content = workspaceFile.OriginalContent;
            var packageJson = _jsonParser.ParseString<PackageJsonDto>(content);
            prodPackageKeys.UnionWith(ConvertToPackageKeys(packageJson.Dependencies));
            devPackageKeys.UnionWith(ConvertToPackageKeys(packageJson.DevDependencies));
        }

        return (prodPackageKeys, devPackageKeys);
    }

    /// <summary>
    /// A null map yields an empty list rather than an exception.
    /// </summary>
    private static IEnumerable<string> ConvertToPackageKeys(Dictionary<string, string>? dependencies) =>
        dependencies
            .EmptyIfNull()
            .Select(GeneratePackageKey)
            .ToList();

    /// <summary>
    /// Mark packages as dependencies or direct
    /// </summary>
    /// <param name="prodKeys"></param>
    /// <param name="dependencies"></param>
    /// <param name="isDirect"></param>
    private void MarkProdPackages(IEnumerable<string> prodKeys, IReadOnlyDictionary<string, YarnPackageLockDependency> dependencies, bool isDirect = true)
    {
        foreach (var packageKey in prodKeys)
        {
            // Yarn v1 keys join several specifiers with ", " (e.g. "lodash@^4.0.0,
            // lodash@^4.17.0"), so an entry is found when any part equals the key; a miss returns
            // a default pair whose null key is caught below.
            var (name, package) = dependencies.FirstOrDefault(d => d.Key.Split(", ").Contains(packageKey));
            if (string.IsNullOrWhiteSpace(name))
            {
                _logger.Warning($"Could not find package in lock file: {packageKey}");
                continue;
            }

            // A transitive visit to an entry already marked prod stops here, which ends recursion
            // on shared subtrees and cycles; a direct key still passes so it can set IsDirect.
            if (package.IsProd && !isDirect)
            {
                _logger.Debug($"Package already marked as prod: {packageKey}");
                continue;
            }

            dependencies[name].IsDirect = isDirect;
            dependencies[name].IsProd = true;
            // Children are visited as transitive, so they get IsDirect false unless they were
            // already prod, in which case the check above stops them.
            MarkProdPackages(package.AllDependencies, dependencies, false);
        }
    }

    /// <summary>
    /// Mark packages as dev-dependencies or direct
    /// </summary>
    /// <param name="devKeys"></param>
    /// <param name="dependencies"></param>
    /// <param name="isDirect"></param>
    private static void MarkDevPackages(IEnumerable<string> devKeys, IReadOnlyDictionary<string, YarnPackageLockDependency> dependencies, bool isDirect = true)
    {
        foreach (var packageKey in devKeys)
        {
            var (name, package) = dependencies.FirstOrDefault(d => d.Key.Split(", ").Contains(packageKey));
            // Unknown keys are skipped without a warning, prod entries are never turned into dev,
            // and an entry already marked dev is revisited only when listed directly, which bounds
            // the recursion.
            if (string.IsNullOrWhiteSpace(name) || package.IsProd || (package.IsDevelopment && !isDirect))
            {
                continue;
            }

            dependencies[name].IsDirect = isDirect;
            dependencies[name].IsDevelopment = true;
            MarkDevPackages(package.AllDependencies, dependencies, false);
        }
    }

    /// <summary>
    /// For example, lodash with range ^4.17.0 gives "lodash@^4.17.0", the same form as one
    /// specifier in a yarn.lock key.
    /// </summary>
    private static string GeneratePackageKey(KeyValuePair<string, string> package) => package.Key + "@" + package.Value;

    /// <summary>
    /// Creates the dependencies.
    /// </summary>
    /// <param name="dependencyResolutionService">The dependency resolution service.</param>
    /// <param name="lockDependencies">The lock dependencies.</param>
    private void CreateDependencies(IDependencyResolutionService dependencyResolutionService,
        Dictionary<string, YarnPackageLockDependency> lockDependencies)
    {
        // Every lock entry is registered, including entries that neither marking pass reached.
        foreach (var (dependencyName, dependency) in lockDependencies)
        {
            AddDependency(lockDependencies,
                dependencyResolutionService,
                dependency,
                dependencyName
            );
        }
    }

    private void AddDependency(Dictionary<string, YarnPackageLockDependency> lockDependencies,
        IDependencyResolutionService dependencyResolutionService,
        YarnPackageLockDependency yarnDependencyValue,
        string yarnDependencyKey
    )
    {
        // A key with no "@" fails the match, and that entry is not registered.
        if (!TryGetNameFromKey(yarnDependencyKey, out var name))
        {
            return;
        }

        var childResolved = string.Empty;
        // Everything from the first "#" on is dropped, e.g. "url#abc" becomes "url"; a null
        // resolved value leaves an empty string.
        if (yarnDependencyValue.Resolved != null)
        {
            //trim up to first #                                       
            childResolved = yarnDependencyValue.Resolved.Split('#').First();
        }

        var dependency = new ResolvedDependencyV2
        (
            yarnDependencyValue.NodeId,
            name,
            yarnDependencyValue.Version,
            yarnDependencyValue.IsDirect,
            yarnDependencyValue.IsDevelopment,
            ResolvingModuleType.Dependencies,
            false,
            false,
            new ResolvedDependencyAdditionalData { ResolvedUrl = childResolved }
        );

        // Children are computed first because AddChildDependencies fills dependency.Children, and
        // the parent is registered before any child link is attached to it.
        var childDependencies = AddChildDependencies(dependency, yarnDependencyValue.AllDependencies, lockDependencies);
        dependencyResolutionService.AddDependency(dependency);

        foreach (var resolvedDependency in childDependencies.EmptyIfNull())
        {
            dependencyResolutionService.AddChildDependency(dependency, resolvedDependency);
        }
    }

    /// <summary>
    /// Adds the child dependencies.
    /// </summary>
    /// <param name="parent">The parent.</param>
    /// <param name="valueDependencies">The value dependencies.</param>
    /// <param name="lockDependencies">The lock dependencies.</param>
    private IEnumerable<ResolvedDependencyV2>? AddChildDependencies(ResolvedDependencyV2 parent,
        IEnumerable<string>? valueDependencies,
        Dictionary<string, YarnPackageLockDependency> lockDependencies
    )
    {
        var dependencies = new List<ResolvedDependencyV2>();

        foreach (var dep in valueDependencies.EmptyIfNull())
        {
            // A specifier with no lock entry, even after the name-prefix fallback, is left out of
            // the children.
            var (depKey, depName) = SearchLockDependencies(lockDependencies, dep);
            if (string.IsNullOrEmpty(depKey))
            {
                continue;
            }

            // A found entry with an empty name abandons the whole list, and the caller then
            // attaches no children, although Children entries added for earlier specifiers remain.
            if (string.IsNullOrEmpty(depName))
            {
                return null;
            }

            var childDependency = lockDependencies[depKey];
            var resolved = string.Empty;
            if (childDependency.Resolved != null)
            {
                resolved = childDependency.Resolved.Split('#').First();
            }

            // This projection is deferred, so the grandchild lookups and their warnings run only
            // when the list is enumerated; unresolved grandchildren become null and are filtered
            // out.
            var childDependencies = childDependency.AllDependencies?.Select(dep =>
                {
                    var (depKey, depName) = SearchLockDependencies(lockDependencies, dep);
                    if (!string.IsNullOrEmpty(depKey))
                    {
                        var depVersion = lockDependencies[depKey].Version;
                        return new ChildDependencyId(depName, depVersion);
                    }

                    _logger.Warning($"Not found yarn dependency named {dep}");
                    return null;
                })
                .Where(d => d != null);

            var innerDependency = new ResolvedDependencyV2
            (
                childDependency.NodeId,
                depName,
                childDependency.Version,
                childDependency.IsDirect,
                childDependency.IsDevelopment,
                ResolvingModuleType.Dependencies,
                false,
                false,
                new ResolvedDependencyAdditionalData { ResolvedUrl = resolved },
                childDependencies
            );

            dependencies.Add(innerDependency);
            // The parent records the child by name and locked version, not by the requested range.
            parent.Children.Add(new ChildDependencyId(depName, childDependency.Version));
        }

        return dependencies;
    }

    /// <summary>
    /// Returns the matching lock key, or null, together with the name parsed from the specifier;
    /// the name is returned even when no key is found.
    /// </summary>
    private static (string? Key, string Name) SearchLockDependencies(Dictionary<string, YarnPackageLockDependency> lockDependencies, string dep)
    {
        // search dependency by full name with version requirement
        var depKey = lockDependencies.Keys.FirstOrDefault(k => k.Split(", ").Contains(dep));
        if (TryGetNameFromKey(dep, out var name) && string.IsNullOrEmpty(depKey))
        {
            // search dependency by name and version suffix in dependency object
            // NOTE: This is not a general solution but it's better than nothing.
            depKey = lockDependencies.Keys.FirstOrDefault(a => a.StartsWith(name + "@"));
        }

        return (depKey, name);
    }

    private static bool TryGetNameFromKey(string yarnDependencyKey, out string name)
    {
        // Only the first specifier is parsed, so "lodash@^4.0.0, lodash@^4.17.0" gives "lodash";
        // "@babel/core@^7.0.0" gives "@babel/core" because the optional leading "@" is consumed
        // first and the lazy group stops at the next "@".
        var yarnDependencyKeyNormalized = yarnDependencyKey.Split(", ").First();
        var match = PackageKeyRegex.Match(yarnDependencyKeyNormalized);
        name = match.Groups["package"].Value;
        // On a failed match the name is an empty string.
        return match.Success;
    }
}
