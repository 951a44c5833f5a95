using Autofac;
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using Xunit;

namespace ScaResolver.Tests.JsResolvers;

/// <summary>
/// A project folder scanned by one JavaScript resolver module, joined as the program joins it: the foundation
/// registrars, the local command executor and the module. Each manifest goes through the module's analyzers, then
/// the resolver they name.
/// </summary>
internal sealed class JsScan : IDisposable
{
    private static readonly IExtendedLogger Logger = new ExtendedLoggerFactory(
        new CustomLoggerConfiguration { EnableStdout = false, LogEventLevel = "Fatal", EnableMetrics = false }).Create(typeof(JsScan));

    private readonly IContainer _container;
    private readonly System.Reflection.Assembly _resolverAssembly;

    public JsScan(Module resolverModule)
    {
        Root = Directory.CreateTempSubdirectory("js-scan-").FullName;
        _resolverAssembly = resolverModule.GetType().Assembly;
        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<LocalCommandExecutorRegistrar>();
        builder.RegisterModule(resolverModule);
        builder.Register(_ => Logger).As<IExtendedLogger>();
        builder.RegisterType<FlagsOff>().As<IContextFeatureFlagsEvaluator>();
        builder.RegisterType<KeepNoFiles>().As<IStoreManifestFiles>().As<IStoreScanFiles>();
        _container = builder.Build();
    }

    public string Root { get; }

    /// <summary>The scan arguments as the CLI sets them: no partial results.</summary>
    public ScanArguments Arguments { get; } = new() { ShouldResolvePartialResults = false };

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public async Task<List<DependencyResolutionResult>> Resolve(params string[] relativePaths)
    {
        _container.Resolve<IScanArgumentsProvider>().SetScanArguments(Arguments);
        _container.Resolve<IUserContextProvider>().SetUserContext(new DefaultUserContext(
            _container.Resolve<IScanArgumentsProvider>().GetScanArguments(),
            _container.Resolve<Peldera.SourceResolver.Infrastructure.OperatingSystem.IOperatingSystemProvider>(),
            new System.IO.Abstractions.FileSystem()));
        var results = new List<DependencyResolutionResult>();
        var analyzers = _container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>()
            .Where(analyzer => analyzer.GetType().Assembly == _resolverAssembly);
        foreach (var analyzer in analyzers)
        {
            var configuration = await analyzer.GenerateResolveOptions(relativePaths, Root);
            foreach (var (file, options) in configuration.FileResolveConfigurations)
            {
                var resolver = _container.ResolveNamed<IDependencyResolver>(options.DependencyResolver);
                results.AddRange(await resolver.ResolveDependencies(Root, file, options));
            }
        }

        return results;
    }

    public void Dispose()
    {
        _container.Dispose();
        Directory.Delete(Root, true);
    }

    private sealed class FlagsOff : IContextFeatureFlagsEvaluator
    {
        public string EvaluateFlag(string featureFlagKey, FeatureFlagsEvaluationContext context) => "off";
    }

    /// <summary>The host keeps the manifests for upload; these tests upload nothing.</summary>
    private sealed class KeepNoFiles : IStoreManifestFiles, IStoreScanFiles
    {
        public Task Store(string workingDirectory, IScanArguments scanArguments, IEnumerable<string> relativeFilePaths,
            ScanFilePattern additionalSupportedFilePatterns = null) => Task.CompletedTask;
    }
}

internal static class DependencyResults
{
    public static ResolvedDependencyV1 Named(this DependencyResolutionResult result, string name) =>
        Assert.Single(result.Dependencies, dependency => dependency.Id.Name == name);

    public static IEnumerable<string> ChildNames(this ResolvedDependencyV1 dependency) =>
        dependency.Children.Select(child => child.Name);
}
