/*
 * Resolves the dependencies of one manifest file, described by a ManifestResolvingConfiguration,
 * into a PackageManagerResolutionResults. The public entry point wraps the work in an APM span.
 * Ignored configurations get an ExcludedByUser result straight away. Other configurations run
 * inside a nested project-context scope, where a resolver is looked up by name from the Autofac
 * container and called with the project path. A missing resolver or a thrown exception is turned
 * into a single result carrying a not-available or Failed status, so callers get a status entry
 * rather than nothing.
 */
using System.Collections.Immutable;
using Autofac;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class DependencyResolvingService : IDependencyResolvingService
{
    /// <summary>
    /// Obtained once in the constructor, so every call on this instance uses the same ProjectPath
    /// and scope parent.
    /// </summary>
    private readonly IProjectContext _context;
    private readonly IExtendedLogger _logger;
    private readonly IComponentContext _componentContext;

    public DependencyResolvingService(IProjectContextProvider projectContextProvider, IExtendedLogger logger, IComponentContext componentContext)
    {
        _logger = logger;
        _componentContext = componentContext;
        _context = projectContextProvider.GetProjectContext();
    }

    /// <summary>
    /// Each call is recorded as a span named "DependencyResolvingService" around the whole
    /// resolution, including the ignored and failure paths.
    /// </summary>
    public Task<PackageManagerResolutionResults> ResolveDependenciesConfig(ManifestResolvingConfiguration config) =>
        _logger.CaptureSpanAsync("DependencyResolvingService", () => TryResolvingDependenciesForSingleConfig(config));

    private async Task<PackageManagerResolutionResults> TryResolvingDependenciesForSingleConfig(ManifestResolvingConfiguration config)
    {
        // Ignored configurations return before any resolver lookup, directory check or nested
        // scope, yielding exactly one ExcludedByUser entry.
        if (config.IsIgnored)
        {
            return new(GetUserExcludedResult(config).ToArray());
        }
        // The scope is named after the manifest path and, as a using declaration in an async
        // method, is disposed only after the awaited resolution finishes.
        using var internalScope = _context.CreateNewNestedScope($"ResolveDependenciesForFile[{config.ManifestFileRelativePath}]");
        var dependenciesResults = await ResolveDependenciesForFile(config, _context.ProjectPath);
        return new PackageManagerResolutionResults(dependenciesResults);
    }

    /// <summary>
    /// Named lookup keyed by the configured resolver name; it gives null instead of throwing when
    /// nothing is registered under that name, which drives the not-available path.
    /// </summary>
    private IDependencyResolver? GetMatchingDependencyResolver(ManifestResolvingConfiguration config) => _componentContext.ResolveOptionalNamed<IDependencyResolver>(config.ResolveOptions.DependencyResolver);

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesForFile(ManifestResolvingConfiguration config, string baseDirectory)
    {
        // These checks sit outside the try block, so a null config, blank path or missing
        // directory propagates to the caller instead of becoming a Failed result.
        Ensure.NotNull(nameof(config), config);
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.DirectoryExists(baseDirectory);

        try
        {
            var dependencyResolver = GetMatchingDependencyResolver(config);
            if (dependencyResolver == null)
            {
                // A missing resolver maps the dependency type to a specific status, e.g.
                // DependencyType.Npm gives NpmNotAvailable.
                return GetPmNotAvailableResult(config).ToArray();
            }

            return await dependencyResolver.ResolveDependencies(baseDirectory, config.ManifestFileRelativePath, config.ResolveOptions);
        }
        catch (Exception e)
        {
            // Any exception from the lookup or the resolver is logged with the manifest path and
            // turned into one Failed result carrying the exception message.
            _logger.Error($"ResolveDependenciesForFile Failed for {nameof(IDependencyResolver.ResolveDependencies)} on {config.ManifestFileRelativePath}", e);
            return GetFailedResult(config, e).ToArray();
        }
    }

    private DependencyResolutionResult GetUserExcludedResult(ManifestResolvingConfiguration config)
    {
        return new DependencyResolutionResult()
        {
            PackageManagerFile = config.ManifestFileRelativePath,
            DependencyResolverStatus = DependencyResolverStatus.ExcludedByUser,
            ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType)
        };
    }

    private DependencyResolutionResult GetPmNotAvailableResult(ManifestResolvingConfiguration config)
    {
        return new DependencyResolutionResult()
        {
            PackageManagerFile = config.ManifestFileRelativePath,
            ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType),
            DependencyResolverStatus = AbsentResolverTypeToStatus(config.ResolveOptions.DependencyType),
        };
    }

    private DependencyResolutionResult GetFailedResult(ManifestResolvingConfiguration config, Exception exception)
    {
        return new DependencyResolutionResult()
        {
            ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType),
            DependencyResolverStatus = DependencyResolverStatus.Failed,
            PackageManagerFile = config.ManifestFileRelativePath,
            Message = exception.Message,
        };
    }

    /// <summary>
    /// Types not listed here fall through to Failed, so an absent resolver for an unmapped type is
    /// reported the same as a crash.
    /// </summary>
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

    /// <summary>
    /// Used by all three fallback results so they carry the module type of the configured
    /// dependency type even though no resolver produced them.
    /// </summary>
    private static ResolvingModuleType AbsentResolverTypeToModuleType(DependencyType type) => type.DependencyTypeToResolvingModuleType();

}
