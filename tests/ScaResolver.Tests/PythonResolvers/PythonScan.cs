using System.IO.Compression;
using Autofac;
using Config.Net;
using Config.Net.Json.Stores;
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;
using Peldera.Infra;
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

namespace ScaResolver.Tests.PythonResolvers;

/// <summary>
/// A scan folder in a temp directory, resolved the way the core does it: the foundation registrars, the local command
/// executor and one package manager's registrar module; its analyzers give the per-file options, the named resolver resolves.
/// </summary>
internal sealed class PythonScan : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("python-scan-").FullName;
    public string Project => Path.Combine(Root, "project");
    public string Wheelhouse => Path.Combine(Root, "wheels");
    public ScanArguments Arguments { get; } = new() { ShouldResolvePartialResults = false };

    public PythonScan()
    {
        Directory.CreateDirectory(Project);
        Directory.CreateDirectory(Wheelhouse);
        Directory.CreateDirectory(Path.Combine(Root, "temp"));
        // Debian's python3 has virtualenv; pip works offline from the test's wheelhouse only; Poetry keeps its files here.
        Arguments.EnvironmentVariables["PATH"] = "/usr/bin:" + Environment.GetEnvironmentVariable("PATH");
        Arguments.EnvironmentVariables["PIP_NO_INDEX"] = "1";
        Arguments.EnvironmentVariables["PIP_FIND_LINKS"] = Wheelhouse;
        Arguments.EnvironmentVariables["POETRY_CACHE_DIR"] = Path.Combine(Root, "poetry");
        Arguments.EnvironmentVariables["POETRY_VIRTUALENVS_PATH"] = Path.Combine(Root, "poetry", "venvs");
    }

    public void File(string relativePath, string content)
    {
        var path = Path.Combine(Project, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
    }

    /// <summary>Writes a pure-Python wheel; <paramref name="stubPackage"/> names a stubs/ folder whose files it packs.</summary>
    public void Wheel(string name, string version, string[]? requires = null, string? stubPackage = null)
    {
        using var zip = ZipFile.Open(Path.Combine(Wheelhouse, $"{name}-{version}-py3-none-any.whl"), ZipArchiveMode.Create);
        var stubFolder = stubPackage == null ? null : Path.Combine(RepositoryRoot, "stubs", stubPackage);
        foreach (var file in stubFolder == null ? [] : Directory.GetFiles(stubFolder, "*.py", SearchOption.AllDirectories))
            Entry(zip, Path.GetRelativePath(stubFolder!, file), System.IO.File.ReadAllText(file));
        if (stubFolder == null)
            Entry(zip, $"{name}/__init__.py", "");
        var info = $"{name}-{version}.dist-info/";
        Entry(zip, info + "METADATA", $"Metadata-Version: 2.1\nName: {name}\nVersion: {version}\n"
            + string.Concat((requires ?? []).Select(r => $"Requires-Dist: {r}\n")));
        Entry(zip, info + "WHEEL", "Wheel-Version: 1.0\nGenerator: tests\nRoot-Is-Purelib: true\nTag: py3-none-any\n");
        Entry(zip, info + "RECORD", "");
    }

    /// <summary>The resolver's own tools, as stand-in wheels, plus the build tools Debian ships as wheels.</summary>
    public void ResolverToolWheels()
    {
        Wheel("pipdeptree", "2.3.1", stubPackage: "pipdeptree");
        Wheel("graphviz", "0.20.1", stubPackage: "graphviz");
        Wheel("importlib_metadata", "6.0.0", stubPackage: "importlib_metadata");
        foreach (var wheel in Directory.GetFiles("/usr/share/python-wheels", "*.whl"))
            System.IO.File.Copy(wheel, Path.Combine(Wheelhouse, Path.GetFileName(wheel)));
    }

    public async Task<DependencyResolutionResult[]> Resolve(Module packageManagerModule, params string[] relativePaths)
    {
        using var container = CreateContainer(packageManagerModule);
        container.Resolve<IScanArgumentsProvider>().SetScanArguments(Arguments);
        container.Resolve<IProjectContextProvider>().SetProjectContext(
            new ProjectContext(Project, Path.Combine(Root, "temp"), Arguments, null!));
        container.Resolve<IUserContextProvider>().SetUserContext(
            new DefaultUserContext(Arguments, container.Resolve<Peldera.SourceResolver.Infrastructure.OperatingSystem.IOperatingSystemProvider>(),
                container.Resolve<System.IO.Abstractions.IFileSystem>()));

        var options = new Dictionary<string, Peldera.SourceResolver.PackageManagersDomain.Models.ResolveOptions>();
        foreach (var analyzer in container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>().Where(a => a.IsQuickAnalyzer == Arguments.UseQuickAnalysis))
            foreach (var (path, fileOptions) in (await analyzer.GenerateResolveOptions(relativePaths, Project)).FileResolveConfigurations)
                options.TryAdd(path, fileOptions);

        var results = new List<DependencyResolutionResult>();
        foreach (var (path, fileOptions) in options)
            results.AddRange(await container.ResolveNamed<IDependencyResolver>(fileOptions.DependencyResolver)
                .ResolveDependencies(Project, path, fileOptions));
        return results.ToArray();
    }

    private IContainer CreateContainer(Module packageManagerModule)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<LocalCommandExecutorRegistrar>();
        builder.RegisterModule(packageManagerModule);
        builder.RegisterInstance(CommandLineConfiguration).As<ISourceResolverConfiguration>();
        builder.Register(_ => Logger).As<IExtendedLogger>();
        builder.RegisterType<FlagsOff>().As<IContextFeatureFlagsEvaluator>();
        builder.RegisterType<NoManifestStore>().As<IStoreManifestFiles>();
        return builder.Build();
    }

    /// <summary>The settings' defaults, with IsCloud off as on the command line.</summary>
    private ISourceResolverConfiguration CommandLineConfiguration
    {
        get
        {
            var file = Path.Combine(Root, "configuration.json");
            System.IO.File.WriteAllText(file, "{\"IsCloud\": false}");
            return new ConfigurationBuilder<ISourceResolverConfiguration>().UseConfigStore(new JsonFileConfigStore(file, true)).Build();
        }
    }

    private static readonly IExtendedLogger Logger = new ExtendedLoggerFactory(
        new CustomLoggerConfiguration { EnableStdout = false, LogEventLevel = "Fatal", EnableMetrics = false }).Create(typeof(PythonScan));

    private static string RepositoryRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    private static void Entry(ZipArchive zip, string path, string content)
    {
        using var writer = new StreamWriter(zip.CreateEntry(path.Replace('\\', '/')).Open());
        writer.Write(content);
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
