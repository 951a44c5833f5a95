// Stand-in for Peldera.SastCorrelationInfra, the maker's client of an on-premises SAST server (missing from the sources,
// and no SAST server can be had here). It holds the types ScaResolver's Program and SastService use; the proxy provider
// runs no SAST scan and returns an empty correlation result, so scans go on without SAST correlation.

using System.Net;
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra.Model
{
    public sealed record SastServerAuthenticationDetails(string Type, string Value);

    public sealed record SastServerSettings(string Server, string UserName, SastServerAuthenticationDetails AuthenticationDetails,
        string ScanPath, string ProjectId, string ProjectName, WebProxy Proxy, object AdditionalSettings);

    public sealed record SastProxyScanRequest(SastServerSettings ServerSettings);
}

namespace Peldera.SastCorrelationInfra.Interfaces
{
    /// <summary>The environment variables naming a SAST server's settings.</summary>
    public interface ISastEnvironmentVariableNames
    {
    }

    /// <summary>The SAST client's settings.</summary>
    public interface ISastClientConfiguration
    {
    }

    /// <summary>Gives the clients of the SAST servers.</summary>
    public interface IClientsProvider
    {
    }

    /// <summary>A SAST server's latest results.</summary>
    public interface ISastServerProvider
    {
    }

    public interface ISastProxyProvider
    {
        /// <summary>Runs a SAST scan for the request and returns its correlation results as JSON ("" when there are none).</summary>
        Task<string> RunSastProxyScanAsync(SastProxyScanRequest request);
    }
}

namespace Peldera.SastCorrelationInfra
{
    public sealed class ClientsProvider : IClientsProvider
    {
    }

    public sealed class SastServerProvider : ISastServerProvider
    {
        public SastServerProvider(IClientsProvider clientsProvider, IExtendedLogger logger, TimeSpan oldResultsThreshold, object cache)
        {
        }
    }

    public sealed class SastProxyProvider : ISastProxyProvider
    {
        private readonly IExtendedLogger _logger;

        public SastProxyProvider(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public Task<string> RunSastProxyScanAsync(SastProxyScanRequest request)
        {
            _logger.Warning($"No SAST server can be reached from this build; SAST server {request.ServerSettings.Server} is not scanned");
            return Task.FromResult(string.Empty);
        }
    }

    public sealed class SastProviderRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ClientsProvider>().As<IClientsProvider>().SingleInstance();
            builder.RegisterType<SastProxyProvider>().As<ISastProxyProvider>().SingleInstance();
        }
    }
}
