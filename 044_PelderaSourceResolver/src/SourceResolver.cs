/*
 * Public entry point for a scan: it validates the inputs, sets the scan arguments and contexts on
 * the shared providers through the settings builder, then resolves a scan executor from the
 * container and runs it.
 */
using System.Threading.Tasks;
using Autofac;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver
{
    public sealed class SourceResolver : ISourceResolver
    {
        private readonly IScanSettingsBuilder _scanSettingsBuilder;
        private readonly IComponentContext _context;

        public SourceResolver(IComponentContext context, IScanSettingsBuilder scanSettingsBuilder)
        {
            _context = context;
            _scanSettingsBuilder = scanSettingsBuilder;
        }

        public async Task<SourceResolverResult> ScanProjectAsync(string projectPath, ScanArguments scanArguments)
        {
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);
            _scanSettingsBuilder.SetupScanArguments(scanArguments);
            (var userContext, var projectContext) = await _scanSettingsBuilder.InitializeContexts(scanArguments, projectPath);
            _scanSettingsBuilder.SetupScanContexts(projectContext, userContext);
            try
            {
                var scanExecutor = _context.Resolve<IScanExecutor>();
                return await scanExecutor.ScanProjectAsync();
            }
            finally
            {
                // Runs whether the scan succeeds or throws, resetting the project context held by
                // the provider.
                _scanSettingsBuilder.CleanScanContexts();
            }
        }
    }
}
