/*
 * Handles a MediatR NativeMavenApiRequest by running the native Maven resolver over one manifest
 * with private repositories ignored, then returns what the shared IDependencyResolutionService
 * collected. The service is reset and given the module type, filled by NativeMavenApiService, then
 * closed with EndDependencyResolution.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Maven.MavenApi;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.CrossPMCommunication;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MediatR;

namespace Peldera.SourceResolver.Maven.Handlers;

public sealed class
    NativeMavenApiRequestHandler : IRequestHandler<NativeMavenApiRequest, IEnumerable<DependencyResolutionResult>>
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly INativeMavenApiService _nativeMavenApiService;
    private readonly IExtendedLogger _logger;

    public NativeMavenApiRequestHandler(IDependencyResolutionService dependencyResolutionService,
        INativeMavenApiService nativeMavenApiService, IExtendedLogger logger)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _nativeMavenApiService = nativeMavenApiService;
        _logger = logger;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> Handle(NativeMavenApiRequest request,
        CancellationToken cancellationToken)
    {
        // The injected service accumulates dependencies and status across its Add and Set calls,
        // so it is reset before each request.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetResolvingModuleType(request.ResolvingModuleType);
        try
        {
            await _nativeMavenApiService.TryResolvePartialResults(_dependencyResolutionService,
                request.WorkingDirectory, request.ManifestFile, ignorePrivateRepos: true,
                resolvingModuleType: request.ResolvingModuleType);
        }
        catch (MavenApiException ex)
        {
            // Only MavenApiException is handled here: it becomes UnmanagedError plus a message,
            // and resolution still ends below, so dependencies added before the failure are
            // returned. Other exception types propagate.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnmanagedError);
            _dependencyResolutionService.SetMessage($"Maven package manager failed - {ex.Message}");
            _logger.Warning(ex.Message, ex);
        }

        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }
}
