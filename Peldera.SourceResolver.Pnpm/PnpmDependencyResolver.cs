/*
 * Resolves one pnpm lockfile into dependency resolution results through a shared, stateful
 * resolution service. Each call resets the service and sets the file and module type. Non-pnpm
 * options end it at once with an invalid-manifest status; otherwise the YAML is read and
 * deserialized, a parsing strategy is picked by lockfile version, and the resolution is ended.
 * When a sibling package.json path is present, a second result is built by resetting the service
 * again, so the lockfile result must be ended before that reset.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pnpm.Models;
using Peldera.SourceResolver.Pnpm.Parsers;
using System.Globalization;
using System.IO.Abstractions;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization;

namespace Peldera.SourceResolver.Pnpm;

public sealed class PnpmDependencyResolver(
    IDependencyResolutionService dependencyResolutionService,
    IExecutionTimeCollector executionTimeCollector,
    IFileSystem fileSystem,
    IExtendedLogger logger,
    IEnumerable<IParsingStrategy> parsingStrategy) : IDependencyResolver
{
    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        dependencyResolutionService.ResetDependencyResolution();
        dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Pnpm);

        // Options of any other type mean this file was not routed here; a single invalid-manifest
        // result is returned, untimed.
        if (resolveOptions is not PnpmResolveOptions pnpmResolveOptions)
        {
            logger.Debug($"{relativeFilePath} should not be resolved by PnpmDependencyResolver");
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InvalidManifestFile);
            return dependencyResolutionService.EndDependencyResolution(null, null).ToArray();
        }

        // Timing is recorded per manifest file under the DependencyResolver flow with the Pnpm
        // tag.
        return await executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
        {
            return TryResolveDependencies(pnpmResolveOptions, baseDirectory, relativeFilePath);
        }, "DependencyResolver", relativeFilePath, "Pnpm", false);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> TryResolveDependencies(PnpmResolveOptions pnpmResolveOptions, string baseDirectory, string relativeFilePath)
    {
        string filePath = fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        await Parse(filePath);
        DependencyResolutionResult lockFileResolutionResult = dependencyResolutionService.EndDependencyResolution(null, null);
        List<DependencyResolutionResult> result = [lockFileResolutionResult];
        if (!string.IsNullOrEmpty(pnpmResolveOptions.PackageJsonPath))
        {
            result.Add(AddPackageJson(pnpmResolveOptions.PackageJsonPath));
        }

        return result;
    }

    /// <summary>
    /// The package.json gets its own empty result, always marked invalid manifest; only the
    /// lockfile result carries dependencies.
    /// </summary>
    private DependencyResolutionResult AddPackageJson(string packageJsonPath)
    {
        dependencyResolutionService.ResetDependencyResolution();
        dependencyResolutionService.SetPackageManagerFile(packageJsonPath);
        dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Pnpm);
        dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InvalidManifestFile);
        return dependencyResolutionService.EndDependencyResolution(null, null);
    }

    /// <summary>
    /// Any failure is logged and recorded as a parse failure rather than thrown, so the caller
    /// still ends the resolution: a read error, bad YAML, a non-numeric lockfileVersion, or no
    /// matching strategy (First throws). Success is set only after parsing completes.
    /// </summary>
    private async Task Parse(string fullFilePath)
    {
        PnpmLockFile pnpmLockFile;
        try
        {
            string input = await fileSystem.File.ReadAllTextAsync(fullFilePath);
            pnpmLockFile = DeserializeYamlToLockFile(input);

            // Invariant culture keeps "5.4" parsing as 5.4 where the local decimal separator is a
            // comma.
            float lockFileVersion = float.Parse(pnpmLockFile.LockfileVersion, CultureInfo.InvariantCulture);

            parsingStrategy.First(parser => parser.ShouldParse(lockFileVersion))
                .Parse(dependencyResolutionService, pnpmLockFile, lockFileVersion);

            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        }
        catch (Exception e)
        {
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToParseManifestFile);
            logger.Warning("PnpmDependencyResolver failed.", e);
        }
    }

    /// <summary>
    /// camelCase mapping and ignoring unknown keys let the lockfile model declare only the fields
    /// it reads; importer entries go through ImporterInfoConverter.
    /// </summary>
    private static PnpmLockFile DeserializeYamlToLockFile(string input)
    {
        IDeserializer yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .WithTypeConverter(new ImporterInfoConverter())
            .Build();

        return yamlDeserializer.Deserialize<PnpmLockFile>(input);
    }
}
