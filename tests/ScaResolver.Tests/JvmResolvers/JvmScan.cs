using Autofac;
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace ScaResolver.Tests.JvmResolvers;

/// <summary>
/// A project folder scanned by one resolver module, joined as the program joins it: the foundation registrars,
/// the local command executor and the module; each manifest goes through the module's analyzers, then the
/// resolver they name.
/// </summary>
internal sealed class JvmScan : IDisposable
{
    private readonly IContainer _container;
    private readonly System.Reflection.Assembly _resolverAssembly;

    public JvmScan(Module resolverModule)
    {
        Root = Directory.CreateTempSubdirectory("jvm-scan-").FullName;
        _resolverAssembly = resolverModule.GetType().Assembly;
        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<LocalCommandExecutorRegistrar>();
        builder.RegisterModule(resolverModule);
        builder.RegisterInstance(new ExtendedLoggerFactory(new Serilog.LoggerConfiguration()).Create(typeof(JvmScan)))
            .As<IExtendedLogger>();
        builder.RegisterType<EmptyPermissionsManager>().As<IPermissionsManager>();
        builder.RegisterType<FlagsOff>().As<IContextFeatureFlagsEvaluator>();
        builder.RegisterType<CliConfiguration>().As<ISourceResolverConfiguration>();
        builder.RegisterType<NoManifestStore>().As<IStoreManifestFiles>();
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

    public string Read(string relativePath) => File.ReadAllText(Path.Combine(Root, relativePath));

    public async Task<List<DependencyResolutionResult>> Resolve(params string[] relativePaths)
    {
        _container.Resolve<IScanArgumentsProvider>().SetScanArguments(Arguments);
        var scanArguments = _container.Resolve<IScanArgumentsProvider>().GetScanArguments();
        _container.Resolve<IUserContextProvider>().SetUserContext(new DefaultUserContext(scanArguments,
            _container.Resolve<Peldera.SourceResolver.Infrastructure.OperatingSystem.IOperatingSystemProvider>(),
            new System.IO.Abstractions.FileSystem()));

        var results = new List<DependencyResolutionResult>();
        var analyzers = _container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>()
            .Where(analyzer => analyzer.GetType().Assembly == _resolverAssembly && analyzer.IsQuickAnalyzer == Arguments.UseQuickAnalysis);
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

    /// <summary>Absolute path of a folder at the repository root (stubs/...).</summary>
    public static string RepositoryPath(string relativePath)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "ScaResolver.sln")))
        {
            directory = directory.Parent;
        }

        return Path.Combine(directory.FullName, relativePath);
    }

    /// <summary>
    /// A Maven repository folder (file://) with com.example:liba:1.0 → libb:2.0 and com.example:testlib:3.0.
    /// </summary>
    public string WriteMavenRepository()
    {
        WriteArtifact("liba", "1.0",
            "<dependencies><dependency><groupId>com.example</groupId><artifactId>libb</artifactId><version>2.0</version></dependency></dependencies>");
        WriteArtifact("libb", "2.0", string.Empty);
        WriteArtifact("testlib", "3.0", string.Empty);
        return Path.Combine(Root, "repo");
    }

    private void WriteArtifact(string artifactId, string version, string dependencies)
    {
        var folder = $"repo/com/example/{artifactId}/{version}/{artifactId}-{version}";
        Write(folder + ".pom",
            $"<project><modelVersion>4.0.0</modelVersion><groupId>com.example</groupId><artifactId>{artifactId}</artifactId><version>{version}</version>{dependencies}</project>");
        using var jar = System.IO.Compression.ZipFile.Open(Path.Combine(Root, folder + ".jar"), System.IO.Compression.ZipArchiveMode.Create);
        jar.CreateEntry("META-INF/MANIFEST.MF");
    }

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

    /// <summary>The CLI's settings (030 ScaResolverConfiguration): not in the cloud.</summary>
    private sealed class CliConfiguration : ISourceResolverConfiguration
    {
        public int SandboxMaximumWaitTime => 180;
        public int SandboxDelayTimeInSeconds => 3;
        public int SandboxShutdownDelayInSeconds => 60;
        public bool DisablePackageManagersProxy => false;
        public string ExtractArchives => string.Empty;
        public int ExtractDepth => 1;
        public double Heartbeat => 10d;
        public string ScanResultsApi => string.Empty;
        public int ScanResultsClientTimeoutInSeconds => 10;
        public int ScanResultsClientNumberOfRetries => 3;
        public int ScanResultsPostInChunks => 300;
        public bool IsCloud => false;
        public int DeltaScanTtlInDays => 7;
        public bool IsBrimeDor => false;
        public bool IsDependencyResolutionEnabled => true;
        public string FingerprintExtensions => string.Empty;
        public string BrimeDorDomain => "https://invalid";
        public string CloudConnectionsGrpc => "http://invalid";
        public string LinkResolverGrpc => "http://invalid";
        public string RepostoreGrpc => "http://invalid";
        public string RegistriesConfigurationGrpc => "http://invalid";
    }
}
