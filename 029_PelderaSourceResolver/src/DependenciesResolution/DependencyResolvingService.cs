using System.Collections.Immutable;
using Autofac;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Docker;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class DependencyResolvingService : IDependencyResolvingService
{
    private readonly IProjectContext _context;
    private readonly IExtendedLogger _logger;
    private readonly IComponentContext _componentContext;

    public DependencyResolvingService(IProjectContextProvider projectContextProvider, IExtendedLogger logger, IComponentContext componentContext)
    {
        _logger = logger;
        _componentContext = componentContext;
        _context = projectContextProvider.GetProjectContext();
    }

    public Task<PackageManagerResolutionResults> ResolveDependenciesConfig(ManifestResolvingConfiguration config) =>
        _logger.CaptureSpanAsync("DependencyResolvingService", () => TryResolvingDependenciesForSingleConfig(config));

    private async Task<PackageManagerResolutionResults> TryResolvingDependenciesForSingleConfig(ManifestResolvingConfiguration config)
    {
        if (config.IsIgnored)
        {
            return new(GetUserExcludedResult(config).ToArray());
        }
        using var internalScope = _context.CreateNewNestedScope($"ResolveDependenciesForFile[{config.ManifestFileRelativePath}]");
        if (IsContainerScan(config))
        {
            var containerScanResult = await ResolveContainersForConfig(config, _context.ProjectPath);
            return new PackageManagerResolutionResults(null, containerScanResult);
        }
        var dependenciesResults = await ResolveDependenciesForFile(internalScope, config, _context.ProjectPath);
        return new PackageManagerResolutionResults(dependenciesResults);
    }

    private static bool IsContainerScan(ManifestResolvingConfiguration config) => config.ResolveOptions.DependencyType == DependencyType.Container;

    private IDependencyResolver? GetMatchingDependencyResolver(ManifestResolvingConfiguration config) => _componentContext.ResolveNamed<IDependencyResolver>(config.ResolveOptions.DependencyResolver);

    private IContainerResolver? GetMatchingContainerResolver(ManifestResolvingConfiguration config) => _componentContext.ResolveNamed<IContainerResolver>(config.ResolveOptions.DependencyResolver);

    private async Task<ContainerResolutionResult> ResolveContainersForConfig(ManifestResolvingConfiguration config, string baseDirectory)
    {
        config.NotNull(nameof(config));
        baseDirectory.NotNullOrWhitespace(nameof(baseDirectory));
        baseDirectory.DirectoryExists();

        try
        {
            if (config.ResolveOptions is DockerResolveOptions dockerResolveOptions)
            {
                _componentContext.Resolve<IDockerResolveOptionsProvider>().SetDockerResolveOptions(dockerResolveOptions);
            }

            var dependencyResolver = GetMatchingContainerResolver(config);
            var containerResolutionResult = dependencyResolver == null
                ? new ContainerResolutionResult() 
                : await dependencyResolver.ResolveContainers(baseDirectory, config.ResolveOptions);
            return containerResolutionResult;
        }
        catch (Exception e)
        {
            _logger.Warning($"ResolveContainersForConfig Failed for {nameof(IContainerResolver.ResolveContainers)} on {config.ManifestFileRelativePath}", e);
            return new ContainerResolutionResult();
        }
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesForFile(IScanMetadataCollectionScope internalScope, ManifestResolvingConfiguration config, string baseDirectory)
    {
        config.NotNull(nameof(config));
        baseDirectory.NotNullOrWhitespace(nameof(baseDirectory));
        baseDirectory.DirectoryExists();

        try
        {
            var dependencyResolver = GetMatchingDependencyResolver(config);
            if (dependencyResolver == null)
            {
                return GetPmNotAvailableResult(config).ToArray();
            }

            IEnumerable<DependencyResolutionResult> results;
            if (_context.ScanArguments.ShouldUseNewTreeStructure)
            {
                results = await dependencyResolver.ResolveDependenciesNewTree(internalScope, config.ResolveOptions, baseDirectory, config.ManifestFileRelativePath);
            }
            else
            {
                results = await dependencyResolver.ResolveDependencies(baseDirectory, config.ManifestFileRelativePath, config.ResolveOptions, internalScope);
            }


            return results;
        }
        catch (Exception e)
        {
            _logger.Error($"ResolveDependenciesForFile Failed for {nameof(IDependencyResolver.ResolveDependencies)} on {config.ManifestFileRelativePath}", e);
            return GetFailedResult(config, e).ToArray();
        }
    }

    private DependencyResolutionResult GetUserExcludedResult(ManifestResolvingConfiguration config)
    {
        if (!_context.ScanArguments.ShouldUseNewTreeStructure)
        {
            return new DependencyResolutionResultV1()
            {
                PackageManagerFile = config.ManifestFileRelativePath,
                DependencyResolverStatus = DependencyResolverStatus.ExcludedByUser,
                ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType)
            };
        }

        return new DependencyResolutionResultV2()
        {
            PackageManagerFile = config.ManifestFileRelativePath,
            DependencyResolverStatus = DependencyResolverStatus.ExcludedByUser,
            ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType)
        };
    }

    private DependencyResolutionResult GetPmNotAvailableResult(ManifestResolvingConfiguration config)
    {
        if (!_context.ScanArguments.ShouldUseNewTreeStructure)
        {
            return new DependencyResolutionResultV1()
            {
                PackageManagerFile = config.ManifestFileRelativePath,
                ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType),
                DependencyResolverStatus = AbsentResolverTypeToStatus(config.ResolveOptions.DependencyType),
            };
        }
        return new DependencyResolutionResultV2()
        {
            PackageManagerFile = config.ManifestFileRelativePath,
            ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType),
            DependencyResolverStatus = AbsentResolverTypeToStatus(config.ResolveOptions.DependencyType),
        };
    }

    private DependencyResolutionResult GetFailedResult(ManifestResolvingConfiguration config, Exception exception)
    {
        if (!_context.ScanArguments.ShouldUseNewTreeStructure)
        {
            return new DependencyResolutionResultV1()
            {
                ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType),
                DependencyResolverStatus = DependencyResolverStatus.Failed,
                PackageManagerFile = config.ManifestFileRelativePath,
                Message = exception.Message,
            };
        }

        return new DependencyResolutionResultV2()
        {
            ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType),
            DependencyResolverStatus = DependencyResolverStatus.Failed,
            PackageManagerFile = config.ManifestFileRelativePath,
            Message = exception.Message,
        };
    }

    private static DependencyResolverStatus AbsentResolverTypeToStatus(DependencyType type) => type switch
    {
        DependencyType.Pip => DependencyResolverStatus.PipNotAvailable,
        DependencyType.GoModules => DependencyResolverStatus.GoModulesNotAvailable,
        DependencyType.RubyGems => DependencyResolverStatus.RubyGemsNotAvailable,
        DependencyType.Carthage => DependencyResolverStatus.CarthageNotAvailable,
        DependencyType.CocoaPods => DependencyResolverStatus.CocoaPodsNotAvailable,
        DependencyType.Sbt => DependencyResolverStatus.SbtNotAvailable,
        DependencyType.Composer => DependencyResolverStatus.ComposerNotAvailable,
        DependencyType.Yarn => DependencyResolverStatus.YarnNotAvailable,
        DependencyType.Npm => DependencyResolverStatus.NpmNotAvailable,
        DependencyType.Nuget => DependencyResolverStatus.NugetNotAvailable,
        DependencyType.Maven => DependencyResolverStatus.MavenNotAvailable,
        DependencyType.Poetry => DependencyResolverStatus.PoetryNotAvailable,
        DependencyType.Bower => DependencyResolverStatus.BowerNotAvailable,
        DependencyType.Gradle => DependencyResolverStatus.GradleNotAvailable,
        _ => DependencyResolverStatus.Failed
    };

    private static ResolvingModuleType AbsentResolverTypeToModuleType(DependencyType type) => type switch
    {
        DependencyType.Npm => ResolvingModuleType.Npm,
        DependencyType.Yarn => ResolvingModuleType.Npm,
        DependencyType.Sbt => ResolvingModuleType.Sbt,
        DependencyType.Gradle => ResolvingModuleType.Gradle,
        DependencyType.Maven => ResolvingModuleType.Maven,
        DependencyType.Carthage => ResolvingModuleType.Carthage,
        DependencyType.Nuget => ResolvingModuleType.Nuget,
        DependencyType.Bower => ResolvingModuleType.Bower,
        DependencyType.Pip => ResolvingModuleType.Pip,
        DependencyType.Container => ResolvingModuleType.Docker,
        DependencyType.Composer => ResolvingModuleType.Composer,
        DependencyType.CocoaPods => ResolvingModuleType.Cocoapods,
        DependencyType.GoModules => ResolvingModuleType.GoModules,
        DependencyType.Ivy => ResolvingModuleType.Ivy,
        DependencyType.RubyGems => ResolvingModuleType.RubyGems,
        DependencyType.Poetry => ResolvingModuleType.Poetry,
        _ => ResolvingModuleType.Unknown,
    };

}
