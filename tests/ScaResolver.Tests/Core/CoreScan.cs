/*
 * Builds the scan core for tests as the program wires it: one Autofac container with
 * ScaResolverRegistrar and a shared quiet logger, a new temporary Root folder, and scan arguments
 * that tests may change before calling Scan. Write puts files under Root, Scan resolves
 * ISourceResolver and scans Root with Arguments, and Dispose releases the container before
 * deleting the folder.
 */
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.ScaResolver;

namespace ScaResolver.Tests.Core;

/// <summary>
/// The scan core joined as the program joins it (ScaResolverRegistrar and the program's logger in one container),
/// over a folder made for the test.
/// </summary>
internal sealed class CoreScan : IDisposable
{
    /// <summary>
    /// Static, so every instance shares one logger; it logs only at Fatal level, with stdout and
    /// metrics off.
    /// </summary>
    private static readonly IExtendedLogger Logger = new ExtendedLoggerFactory(
        new CustomLoggerConfiguration { EnableStdout = false, LogEventLevel = "Fatal", EnableMetrics = false }).Create(typeof(CoreScan));

    private readonly IContainer _container;

    public CoreScan()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<ScaResolverRegistrar>();
        // AsImplementedInterfaces registers the logger under every interface it implements,
        // IExtendedLogger among them.
        builder.Register(_ => Logger).AsImplementedInterfaces();
        _container = builder.Build();
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("core-scan-").FullName;

    /// <summary>The scan arguments as the program sets them.</summary>
    public ScanArguments Arguments { get; } = new()
    {
        ShouldResolveDependenciesLocally = true,
        ExcludePatterns = new ScanFilePattern(string.Empty),
        ShouldResolvePartialResults = false,
        ExtractArchives = ["zip", "ear", "war"],
        ExtractDepth = 1
    };

    /// <summary>
    /// Creates any missing parent folders and returns the full path, which a test can use to build
    /// other paths.
    /// </summary>
    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Arguments.InternalExecutionId is passed as the execution id, and the tests use it to find
    /// the scan's temporary folder.
    /// </summary>
    public Task<SourceResolverResult> Scan() =>
        _container.Resolve<ISourceResolver>().ScanProjectAsync(Root, Arguments.InternalExecutionId, Arguments, []);

    public void Dispose()
    {
        _container.Dispose();
        Directory.Delete(Root, true);
    }
}
