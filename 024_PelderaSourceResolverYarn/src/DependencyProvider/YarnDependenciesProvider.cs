/*
 * Turns a yarn v1 lock file into dependency records for the resolution service. The lock is parsed
 * into entries keyed by their comma-joined specs. The direct dependency specs of the root
 * package.json and of every workspace file are then collected and used to walk the lock graph,
 * first flagging entries reached from production dependencies and then those reached from
 * development dependencies. Each lock entry is finally sent to the service with the child entries
 * it references. Marking must finish before records are built, because each record copies the
 * entry's direct and development flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

public sealed class YarnDependenciesProvider : IYarnDependenciesProvider
{
    private readonly IJsonFileParser _jsonParser;
    private readonly IFileSystem _fileSystem;
    private readonly IYarnLockStrategy _yarnLockStrategy;

    public YarnDependenciesProvider(
        IJsonFileParser jsonParser,
        IFileSystem fileSystem,
        IYarnLockStrategy yarnLockStrategy)
    {
        _jsonParser = jsonParser;
        _fileSystem = fileSystem;
        _yarnLockStrategy = yarnLockStrategy;
    }

    /// <summary>
    /// workspaceFiles maps each workspace package.json path to its content; only the content is
    /// used here.
    /// </summary>
    public void ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService, string dirPath, IDictionary<string, string> workspaceFiles)
    {
        Dictionary<string, YarnPackageLockDependency> yarnDependencies = GetDependenciesById(dirPath, workspaceFiles);
        CreateDependencies(dependencyResolutionService, yarnDependencies);
    }

    private Dictionary<string, YarnPackageLockDependency> GetDependenciesById(string dirPath, IDictionary<string, string> workspacesFiles)
    {
        Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);

        string filePath = Path.Combine(dirPath, "yarn.lock");
        Dictionary<string, YarnPackageLockDependency> yarnDependencies = _yarnLockStrategy.ParseFile(filePath);

        string packageFilePath = Path.Combine(dirPath, "package.json");
        string fileContent = _fileSystem.ReadFile(packageFilePath);
        PackageJsonDto preLoadedPackage = _jsonParser.ParseString<PackageJsonDto>(fileContent);

        (IReadOnlyCollection<string> prodPackages, IReadOnlyCollection<string> devPackages) = GetPackageKeys(preLoadedPackage, workspacesFiles);

        // Production marking runs first so that MarkDevPackages leaves any entry already reachable
        // from a production dependency flagged as production only.
        MarkProdPackages(prodPackages, yarnDependencies);
        MarkDevPackages(devPackages, yarnDependencies);

        return yarnDependencies;
    }

    private (IReadOnlyCollection<string> ProdKeys, IReadOnlyCollection<string> DevKeys) GetPackageKeys(PackageJsonDto originalPackageJson, IDictionary<string, string> workspacesFiles)
    {
        // The sets merge specs that the root and several workspaces declare identically into one
        // key each.
        var prodKeys = new HashSet<string>();
        var devKeys = new HashSet<string>();

        prodKeys.UnionWith(ConvertToPackageKeys(originalPackageJson.Dependencies));
        devKeys.UnionWith(ConvertToPackageKeys(originalPackageJson.DevDependencies));

        // Workspace paths are ignored, and each content is parsed with the same DTO as the root
        // file.
        foreach (var (_, fileContent) in workspacesFiles)
        {
            PackageJsonDto preLoadedPackage = _jsonParser.ParseString<PackageJsonDto>(fileContent);
            prodKeys.UnionWith(ConvertToPackageKeys(preLoadedPackage.Dependencies));
            devKeys.UnionWith(ConvertToPackageKeys(preLoadedPackage.DevDependencies));
        }

        return (prodKeys, devKeys);
    }

    private static IEnumerable<string> ConvertToPackageKeys(Dictionary<string, string> dependencies)
    {
        // A missing dependencies section yields no keys instead of failing.
        return dependencies.EmptyIfNull().Select(GeneratePackageKey).ToList();
    }

    private static void MarkProdPackages(IEnumerable<string> prodKeys, IReadOnlyDictionary<string, YarnPackageLockDependency> dependencies, bool isDirect = true)
    {
        // Lock keys are split on ", " because one entry can cover several specs, so the spec
        // "a@^1.2.0" finds the entry "a@^1.0.0, a@^1.2.0".
        foreach (var packageKey in prodKeys)
        {
            (string depKey, YarnPackageLockDependency? depValues) = dependencies.FirstOrDefault(k => k.Key.Split(", ").Contains(packageKey));
            // When no lock key contains the spec, FirstOrDefault yields a default pair whose null
            // key fails this check, so unknown specs are skipped. An entry already marked as
            // production is not revisited, which also ends the recursion on cyclic graphs.
            if (!string.IsNullOrWhiteSpace(depKey) && !depValues.IsProd)
            {
                // Only the top-level call passes isDirect as true; entries reached through
                // AllDependencies are marked as transitive.
                dependencies[depKey].IsDirect = isDirect;
                dependencies[depKey].IsProd = true;
                MarkProdPackages(depValues.AllDependencies, dependencies, false);
            }
        }
    }

    private static void MarkDevPackages(IEnumerable<string> devKeys, IReadOnlyDictionary<string, YarnPackageLockDependency> dependencies, bool isDirect = true)
    {
        foreach (var packageKey in devKeys)
        {
            (string depKey, YarnPackageLockDependency? depValues) = dependencies.FirstOrDefault(k => k.Key.Split(", ").Contains(packageKey));
            // Entries already flagged as production or development are skipped, so a package
            // reachable from both sections stays production only and cycles terminate.
            if (!string.IsNullOrWhiteSpace(depKey) && !depValues.IsProd && !depValues.IsDevelopment)
            {
                dependencies[depKey].IsDirect = isDirect;
                dependencies[depKey].IsDevelopment = true;
                MarkDevPackages(depValues.AllDependencies, dependencies, false);
            }
        }
    }

    private static string GeneratePackageKey(KeyValuePair<string, string> package)
    {
        // For example, "react" with "^18.2.0" gives "react@^18.2.0", the same name@range form that
        // the lock keys hold.
        return $"{package.Key}@{package.Value}";
    }

    private static void CreateDependencies(IDependencyResolutionService dependencyResolutionService, Dictionary<string, YarnPackageLockDependency> lockDependencies)
    {
        // Every lock entry is emitted, including entries that neither marking pass reached.
        foreach ((string yarnDependencyKey, YarnPackageLockDependency yarnDependencyValue) in lockDependencies)
        {
            AddDependency(lockDependencies, dependencyResolutionService, yarnDependencyValue, yarnDependencyKey);
        }
    }

    private static void AddDependency(
        Dictionary<string, YarnPackageLockDependency> lockDependencies,
        IDependencyResolutionService dependencyResolutionService,
        YarnPackageLockDependency yarnDependencyValue,
        string yarnDependencyKey)
    {
        // Entries whose first spec has no "@" are dropped without a record.
        if (!TryGetNameFromKey(yarnDependencyKey, out string packageName))
        {
            return;
        }

        string resolvedPath = string.Empty;
        if (yarnDependencyValue.Resolved != null)
        {
            // Only the text before '#' is kept, so "pkg.tgz#abc" becomes "pkg.tgz".
            resolvedPath = yarnDependencyValue.Resolved.Split('#').First();
        }

        var dependency = new ResolvedDependencyV2(
            yarnDependencyValue.NodeId,
            packageName,
            yarnDependencyValue.Version,
            yarnDependencyValue.IsDirect,
            yarnDependencyValue.IsDevelopment,
            ResolvingModuleType.YarnV1,
            false,
            false,
            new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedPath },
            null,
            null,
            false);

        // Children are built before the parent is registered, because AddChildDependencies also
        // appends their ids to dependency.Children. The parent is then added before each
        // parent-child link.
        IEnumerable<ResolvedDependencyV2> childDependencies = AddChildDependencies(dependency, yarnDependencyValue.AllDependencies, lockDependencies);
        dependencyResolutionService.AddDependency(dependency);
        foreach (ResolvedDependencyV2 child in childDependencies.EmptyIfNull())
        {
            dependencyResolutionService.AddChildDependency(dependency, child);
        }
    }

    private static IEnumerable<ResolvedDependencyV2> AddChildDependencies(
        ResolvedDependencyV2 parent,
        IEnumerable<string> valueDependencies,
        Dictionary<string, YarnPackageLockDependency> lockDependencies)
    {
        var childDependencies = new List<ResolvedDependencyV2>();
        // Child specs that match no lock key are skipped.
        foreach (string child in valueDependencies.EmptyIfNull())
        {
            string? depKey = lockDependencies.Keys.FirstOrDefault(k => k.Split(", ").Contains(child));
            if (depKey != null)
            {
                YarnPackageLockDependency? depValue = lockDependencies[depKey];
                if (!TryGetNameFromKey(depKey, out string packageName))
                {
                    // A key without a name ends the whole list with null, which the caller's
                    // EmptyIfNull treats as no children. Ids already appended to parent.Children
                    // stay in place.
                    return null!;
                }

                string resolvedPath = string.Empty;
                if (depValue.Resolved != null)
                {
                    resolvedPath = depValue.Resolved.Split('#').First();
                }

                // The child record repeats the fields that AddDependency builds from the same lock
                // entry, so a new object is made each time an entry is referenced.
                var innerChildDependency = new ResolvedDependencyV2(
                    depValue.NodeId,
                    packageName,
                    depValue.Version,
                    depValue.IsDirect,
                    depValue.IsDevelopment,
                    ResolvingModuleType.YarnV1,
                    false,
                    false,
                    new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedPath },
                    null,
                    null,
                    false);
                childDependencies.Add(innerChildDependency);
                parent.Children.Add(new ChildDependencyId(packageName, depValue.Version));
            }
        }

        return childDependencies;
    }

    private static bool TryGetNameFromKey(string yarnDependencyKey, out string name)
    {
        // Only the first spec of the key is used, and the greedy package group runs to the last
        // "@", so "@babel/core@^7.0.0" gives "@babel/core" rather than an empty name.
        Match match = Regex.Match(yarnDependencyKey.Split(", ").First(), "(?<package>.*)@(?<version>.*)", RegexOptions.Compiled);
        name = match.Groups["package"].Value;
        return match.Success;
    }
}
