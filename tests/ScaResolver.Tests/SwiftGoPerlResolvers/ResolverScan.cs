using Autofac;
using Config.Net;
using Config.Net.Json.Stores;
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace ScaResolver.Tests.SwiftGoPerlResolvers;

/// <summary>
/// A scan folder (Root/project) resolved as the core resolves it: the foundation registrars, the local command
/// executor and one package manager's registrar module; its analyzers give each file's options, the named resolver resolves.
/// </summary>
internal sealed class ResolverScan : IDisposable
{
    private readonly Module _module;

    public ResolverScan(Module module)
    {
        _module = module;
        Directory.CreateDirectory(Project);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("resolver-scan-").FullName;
    public string Project => Path.Combine(Root, "project");

    /// <summary>The scan arguments as the CLI sets them: no partial results.</summary>
    public ScanArguments Arguments { get; } = new() { ShouldResolvePartialResults = false };

    /// <summary>Writes a file of the scanned project; a path starting with "../" lands beside it, under Root.</summary>
    public string Write(string relativePath, string content)
    {
        var path = Path.GetFullPath(Path.Combine(Project, relativePath));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Puts a tools folder first on the commands' PATH, or makes it the only folder there.</summary>
    public void UsePath(string folder, bool keepSystemPath = true) =>
        Arguments.EnvironmentVariables["PATH"] = keepSystemPath ? folder + ":" + Environment.GetEnvironmentVariable("PATH") : folder;

    public async Task<List<DependencyResolutionResult>> Resolve(params string[] relativePaths)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<LocalCommandExecutorRegistrar>();
        builder.RegisterModule(_module);
        builder.Register(_ => Logger).As<IExtendedLogger>();
        builder.RegisterInstance(Configuration()).As<ISourceResolverConfiguration>();
        builder.RegisterType<FlagsOff>().As<IContextFeatureFlagsEvaluator>();
        builder.RegisterType<NoManifestStore>().As<IStoreManifestFiles>();
        using var container = builder.Build();
        container.Resolve<IScanArgumentsProvider>().SetScanArguments(Arguments);
        container.Resolve<IProjectContextProvider>().SetProjectContext(new ProjectContext(Project, Root, Arguments, null!));
        container.Resolve<IUserContextProvider>().SetUserContext(new DefaultUserContext(Arguments,
            container.Resolve<Peldera.SourceResolver.Infrastructure.OperatingSystem.IOperatingSystemProvider>(),
            container.Resolve<System.IO.Abstractions.IFileSystem>()));

        var results = new List<DependencyResolutionResult>();
        foreach (var analyzer in container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>()
                     .Where(a => a.GetType().Assembly == _module.GetType().Assembly && !a.IsQuickAnalyzer))
            foreach (var (file, options) in (await analyzer.GenerateResolveOptions(relativePaths, Project)).FileResolveConfigurations)
                results.AddRange(await container.ResolveNamed<IDependencyResolver>(options.DependencyResolver)
                    .ResolveDependencies(Project, file, options));
        return results;
    }

    /// <summary>Absolute path of a folder at the repository root (stubs/...).</summary>
    public static string RepositoryPath(string relativePath)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "ScaResolver.sln")))
            directory = directory.Parent;
        return Path.Combine(directory.FullName, relativePath);
    }

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>The settings' defaults, with IsCloud off as on the command line.</summary>
    private ISourceResolverConfiguration Configuration()
    {
        var file = Write("../configuration.json", "{\"IsCloud\": false}");
        return new ConfigurationBuilder<ISourceResolverConfiguration>().UseConfigStore(new JsonFileConfigStore(file, true)).Build();
    }

    private static readonly IExtendedLogger Logger = new ExtendedLoggerFactory(
        new CustomLoggerConfiguration { EnableStdout = false, LogEventLevel = "Fatal", EnableMetrics = false }).Create(typeof(ResolverScan));

    /// <summary>The program's own evaluator (ScaResolver) answers every flag "off"; so does this one.</summary>
    private sealed class FlagsOff : IContextFeatureFlagsEvaluator
    {
        public string EvaluateFlag(string featureFlagKey, FeatureFlagsEvaluationContext context) => "off";
    }

    /// <summary>Storing manifests for upload belongs to the program (ScaResolver), not to the resolvers.</summary>
    private sealed class NoManifestStore : IStoreManifestFiles
    {
        public Task Store(string workingDirectory, IScanArguments scanArguments, IEnumerable<string> manifestFilesRelativePaths,
            ScanFilePattern additionalSupportedFilePatterns = null) => Task.CompletedTask;
    }
}
