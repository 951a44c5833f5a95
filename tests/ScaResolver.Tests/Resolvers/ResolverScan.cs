using System.Diagnostics;
using Autofac;
using Config.Net;
using Config.Net.Json.Stores;
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using Xunit;

namespace ScaResolver.Tests.Resolvers;

/// <summary>
/// A scan folder (Root/project) resolved as the core resolves it: the foundation registrars, the local command executor
/// and one package manager's registrar module. The analyzers of the scan's mode (quick or not) give each file its options,
/// the first for a file wins, and the resolver they name resolves it.
/// </summary>
internal sealed class ResolverScan : IDisposable
{
    private static readonly IExtendedLogger Logger = new ExtendedLoggerFactory(
        new CustomLoggerConfiguration { EnableStdout = false, LogEventLevel = "Fatal", EnableMetrics = false }).Create(typeof(ResolverScan));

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

    /// <summary>Runs a tool the fixture needs (git, gem) in a folder as <see cref="Write"/> names it, with the scan's
    /// environment variables; fails the test when it fails.</summary>
    public void Run(string folder, string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = Path.GetFullPath(Path.Combine(Project, folder)), RedirectStandardOutput = true, RedirectStandardError = true
        };
        arguments.ToList().ForEach(start.ArgumentList.Add);
        foreach (var (name, value) in Arguments.EnvironmentVariables)
            start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{fileName} {string.Join(' ', arguments)}: {error.Result}");
    }

    public async Task<List<DependencyResolutionResult>> Resolve(params string[] relativePaths)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<LocalCommandExecutorRegistrar>();
        builder.RegisterModule(_module);
        builder.Register(_ => Logger).As<IExtendedLogger>();
        builder.RegisterType<EmptyPermissionsManager>().As<IPermissionsManager>();
        builder.RegisterInstance(Configuration()).As<ISourceResolverConfiguration>();
        builder.RegisterType<FlagsOff>().As<IContextFeatureFlagsEvaluator>();
        builder.RegisterType<NoManifestStore>().As<IStoreManifestFiles>().As<IStoreScanFiles>();
        using var container = builder.Build();
        container.Resolve<IScanArgumentsProvider>().SetScanArguments(Arguments);
        container.Resolve<IProjectContextProvider>().SetProjectContext(
            new ProjectContext(Project, Directory.CreateDirectory(Path.Combine(Root, "temp")).FullName, Arguments, null!));
        container.Resolve<IUserContextProvider>().SetUserContext(new DefaultUserContext(Arguments,
            container.Resolve<IOperatingSystemProvider>(), container.Resolve<System.IO.Abstractions.IFileSystem>()));

        var options = new Dictionary<string, ResolveOptions>();
        foreach (var analyzer in container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>()
                     .Where(analyzer => analyzer.IsQuickAnalyzer == Arguments.UseQuickAnalysis))
            foreach (var (file, fileOptions) in (await analyzer.GenerateResolveOptions(relativePaths, Project)).FileResolveConfigurations)
                options.TryAdd(file, fileOptions);

        var results = new List<DependencyResolutionResult>();
        foreach (var (file, fileOptions) in options)
            results.AddRange(await container.ResolveNamed<IDependencyResolver>(fileOptions.DependencyResolver)
                .ResolveDependencies(Project, file, fileOptions));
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
}

/// <summary>Answers every flag "off"; no flags are set for these scans (SetFeatureFlags), so the resolvers read the defaults.</summary>
internal sealed class FlagsOff : IContextFeatureFlagsEvaluator
{
    public string EvaluateFlag(string featureFlagKey, FeatureFlagsEvaluationContext context) => "off";
}

/// <summary>Storing manifests for upload belongs to the program (ScaResolver), not to the resolvers under test.</summary>
internal sealed class NoManifestStore : IStoreManifestFiles, IStoreScanFiles
{
    public Task Store(string workingDirectory, IScanArguments scanArguments, IEnumerable<string> relativeFilePaths,
        ScanFilePattern additionalSupportedFilePatterns = null) => Task.CompletedTask;
}

internal static class DependencyResults
{
    public static ResolvedDependencyV1 Named(this DependencyResolutionResult result, string name) =>
        Assert.Single(result.Dependencies, dependency => dependency.Id.Name == name);

    public static IEnumerable<string> ChildNames(this ResolvedDependencyV1 dependency) =>
        dependency.Children.Select(child => child.Name).Order();
}
