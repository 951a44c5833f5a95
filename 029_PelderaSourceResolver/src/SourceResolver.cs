using Autofac;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver;

public sealed class SourceResolver : ISourceResolver
{
    private readonly IComponentContext _context;
    private readonly IScanSettingsBuilder _scanSettingsBuilder;

    public SourceResolver(IComponentContext context, IScanSettingsBuilder scanSettingsBuilder)
    {
        _context = context;
        _scanSettingsBuilder = scanSettingsBuilder;
    }

    public async Task<SourceResolverResult> ScanProjectAsync(string projectPath, ScanArguments scanArguments)
    {
        return await ScanProjectAsync(projectPath, scanArguments, new PrivateDependencyInfo());
    }

    public async Task<SourceResolverResult> ScanProjectAsync(string projectPath, ScanArguments scanArguments,
        IPrivateDependencyInfo? privateDependencyInfo)
    {
        Ensure.NotNull(nameof(scanArguments), scanArguments);
        Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);

        _scanSettingsBuilder.SetupScanArguments(scanArguments);

        (IUserContext userContext, IProjectContext projectContext) = await _scanSettingsBuilder.InitializeContexts(scanArguments, privateDependencyInfo, projectPath);

        _scanSettingsBuilder.SetupScanContexts(projectContext, userContext);

        try
        {
            IExecutionTimeCollector executionTimeCollector = _context.Resolve<IExecutionTimeCollector>();
            IScanExecutor scanExecutor = _context.Resolve<IScanExecutor>();

            return await executionTimeCollector.CollectExecutionTimeAsync(
                () => scanExecutor.ScanProjectAsync(),
                "ScanTime");
        }
        finally
        {
            _scanSettingsBuilder.CleanScanContexts();
        }
    }
}
