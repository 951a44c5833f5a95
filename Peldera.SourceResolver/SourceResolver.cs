/*
 * Runs one project scan. It validates the input, applies the scan arguments, creates a temporary
 * folder for the execution and builds the user and project contexts. It then resolves the scan
 * executor from the container and times its run. The temporary folder is deleted whether the scan
 * succeeds or fails.
 */
using Autofac;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.TempFolderManagement;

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
        // This shorter overload takes the execution id from the arguments and passes no additional
        // files and an empty PrivateDependencyInfo.
        return await ScanProjectAsync(projectPath, scanArguments.InternalExecutionId, scanArguments, [], new PrivateDependencyInfo());
    }

    public async Task<SourceResolverResult> ScanProjectAsync(string projectPath, string internalExecutionId, ScanArguments scanArguments,
        IReadOnlyCollection<string> additionalFiles, IPrivateDependencyInfo? privateDependencyInfo = null)
    {
        Ensure.NotNull(nameof(scanArguments), scanArguments);
        Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);

        _scanSettingsBuilder.SetupScanArguments(scanArguments);

        // The temporary folder is keyed by the execution id and is removed in the outer finally,
        // even when building the contexts throws.
        var temporaryFilesPath = TempFolder.Create(internalExecutionId);

        try
        {
            (IUserContext userContext, IProjectContext projectContext) = await _scanSettingsBuilder.InitializeContexts(scanArguments, privateDependencyInfo, projectPath, temporaryFilesPath);

            // Contexts are set before the collector and executor are resolved, and the inner
            // finally clears them; if InitializeContexts throws, clearing is skipped because setup
            // never ran.
            _scanSettingsBuilder.SetupScanContexts(projectContext, userContext);

            try
            {
                IExecutionTimeCollector executionTimeCollector = _context.Resolve<IExecutionTimeCollector>();
                IScanExecutor scanExecutor = _context.Resolve<IScanExecutor>();

                // The collector records how long the executor's scan takes under the name
                // ScanTime, and the scan result comes back through its returned task.
                return await executionTimeCollector.CollectExecutionTimeAsync(
                    () => scanExecutor.ScanProjectAsync(),
                    "ScanTime");
            }
            finally
            {
                _scanSettingsBuilder.CleanScanContexts();
            }
        }
        finally
        {
            TempFolder.Delete(temporaryFilesPath);
        }
    }
}
