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
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Xunit;

namespace ScaResolver.Tests.AppleRubyResolvers;

/// <summary>
/// A scan folder in a temp directory, resolved as the core does it: the foundation registrars, the local command executor
/// and one package manager's registrar module; its analyzer gives the per-file options, the named resolver resolves.
/// stubs/ is first on the commands' PATH (pod).
/// </summary>
internal sealed class AppleRubyScan : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("apple-ruby-scan-").FullName;
    public string Project => Path.Combine(Root, "project");
    public ScanArguments Arguments { get; } = new() { ShouldResolvePartialResults = false };

    public AppleRubyScan()
    {
        Directory.CreateDirectory(Project);
        Directory.CreateDirectory(Path.Combine(Root, "home"));
        Directory.CreateDirectory(Path.Combine(Root, "temp"));
        Arguments.EnvironmentVariables["PATH"] = Path.Combine(RepositoryRoot, "stubs", "pod") + ":" + Environment.GetEnvironmentVariable("PATH");
        Arguments.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
    }

    public string File(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Runs a tool the fixture needs (git, gem) in a folder under the root; fails the test when it fails.</summary>
    public void Run(string folder, string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName) { WorkingDirectory = Path.Combine(Root, folder), RedirectStandardOutput = true, RedirectStandardError = true };
        arguments.ToList().ForEach(start.ArgumentList.Add);
        start.Environment["HOME"] = Path.Combine(Root, "home");
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{fileName} {string.Join(' ', arguments)}: {error.Result}");
    }

    public async Task<DependencyResolutionResult[]> Resolve(Module packageManagerModule, params string[] relativePaths)
    {
        using var container = CreateContainer(packageManagerModule);
        container.Resolve<IScanArgumentsProvider>().SetScanArguments(Arguments);
        container.Resolve<IProjectContextProvider>().SetProjectContext(new ProjectContext(Project, Path.Combine(Root, "temp"), Arguments, null!));
        container.Resolve<IUserContextProvider>().SetUserContext(new DefaultUserContext(Arguments,
            container.Resolve<Peldera.SourceResolver.Infrastructure.OperatingSystem.IOperatingSystemProvider>(),
            container.Resolve<System.IO.Abstractions.IFileSystem>()));

        var results = new List<DependencyResolutionResult>();
        foreach (var analyzer in container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>())
            foreach (var (path, options) in (await analyzer.GenerateResolveOptions(relativePaths, Project)).FileResolveConfigurations)
                results.AddRange(await container.ResolveNamed<IDependencyResolver>(options.DependencyResolver).ResolveDependencies(Project, path, options));
        return results.ToArray();
    }

    private IContainer CreateContainer(Module packageManagerModule)
    {
        var configuration = File("configuration.json", "{\"IsCloud\": false}");
        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<LocalCommandExecutorRegistrar>();
        builder.RegisterModule(packageManagerModule);
        builder.RegisterInstance(new ConfigurationBuilder<ISourceResolverConfiguration>()
            .UseConfigStore(new JsonFileConfigStore(configuration, true)).Build()).As<ISourceResolverConfiguration>();
        builder.Register(_ => Logger).As<IExtendedLogger>();
        builder.RegisterType<FlagsOff>().As<IContextFeatureFlagsEvaluator>();
        builder.RegisterType<NoManifestStore>().As<IStoreManifestFiles>();
        return builder.Build();
    }

    private static readonly IExtendedLogger Logger = new ExtendedLoggerFactory(
        new CustomLoggerConfiguration { EnableStdout = false, LogEventLevel = "Fatal", EnableMetrics = false }).Create(typeof(AppleRubyScan));

    private static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!System.IO.File.Exists(Path.Combine(directory.FullName, "ScaResolver.sln")))
                directory = directory.Parent!;
            return directory.FullName;
        }
    }

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>The program's own evaluator (ScaResolver) answers every flag "off"; so does this one.</summary>
    private sealed class FlagsOff : IContextFeatureFlagsEvaluator
    {
        public string EvaluateFlag(string featureFlagKey, FeatureFlagsEvaluationContext context) => "off";
    }

    /// <summary>Uploading manifests belongs to the program (ScaResolver), not to the resolvers under test.</summary>
    private sealed class NoManifestStore : IStoreManifestFiles
    {
        public Task Store(string workingDirectory, IScanArguments scanArguments, IEnumerable<string> manifestFilesRelativePaths,
            ScanFilePattern additionalSupportedFilePatterns = null) => Task.CompletedTask;
    }
}
