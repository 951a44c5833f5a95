/*
 * Builds an Autofac container from the pipeline's registrar modules, a silent logger and a
 * FlagsOff flag evaluator, over a new temporary folder. Tests fill Arguments and write files with
 * File, then call StartScan before using any service that reads scan, project or user context.
 * Dispose releases the container and deletes the folder with its contents.
 */
using Autofac;
using Peldera.FeatureFlags;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;

namespace ScaResolver.Tests.Pipeline;

/// <summary>
/// The pipeline's registrars joined as the program joins them, with one scan's contexts set for a made folder.
/// </summary>
internal sealed class PipelineContainer : IDisposable
{
    /// <summary>
    /// Shared by every instance; the Fatal level, with stdout and metrics off, keeps pipeline
    /// logging out of test output.
    /// </summary>
    private static readonly IExtendedLogger Logger = new ExtendedLoggerFactory(
        new CustomLoggerConfiguration { EnableStdout = false, LogEventLevel = "Fatal", EnableMetrics = false }).Create(typeof(PipelineContainer));

    /// <summary>
    /// Each instance gets its own new temporary folder, created when the instance is built.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("pipeline-").FullName;
    public ScanArguments Arguments { get; } = new();
    public IContainer Container { get; }

    public PipelineContainer()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<LocalCommandExecutorRegistrar>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<FolderAnalysisRegistrar>();
        // The logger and flag evaluator are registered here rather than by the modules.
        builder.RegisterConfiguration<ISourceResolverConfiguration>();
        builder.Register(_ => Logger).As<IExtendedLogger>();
        builder.RegisterInstance(new FlagsOff()).As<IContextFeatureFlagsEvaluator>();
        Container = builder.Build();
    }

    /// <summary>Sets the scan's arguments, project and user contexts, as the core does before a scan.</summary>
    public void StartScan()
    {
        Container.Resolve<IScanArgumentsProvider>().SetScanArguments(Arguments);
        Container.Resolve<IProjectContextProvider>().SetProjectContext(
            new ProjectContext(Folder, Path.Combine(Folder, ".temp"), Arguments, null!));
        // The user context takes the operating system and file system services from this same
        // container.
        Container.Resolve<IUserContextProvider>().SetUserContext(new DefaultUserContext(Arguments,
            Container.Resolve<IOperatingSystemProvider>(), Container.Resolve<System.IO.Abstractions.IFileSystem>()));
    }

    public string File(string relativePath, string content = "")
    {
        var path = Path.Combine(Folder, relativePath);
        // Creates missing parent folders, so a nested path such as src/app.js is written in one
        // call; returns the full path.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        Container.Dispose();
        Directory.Delete(Folder, true);
    }
}
