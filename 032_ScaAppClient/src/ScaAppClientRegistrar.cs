/*
 * Autofac module that registers the supplied configuration object and the scan-related service
 * clients. Each listed client is a single instance per container, so every consumer within that
 * container shares one object and whatever state it holds, such as the access control client's
 * authentication. Constructors that ask for IScaAppClientConfiguration receive the exact instance
 * passed to this module.
 */
using Autofac;
using ScaAppClient.FileSystem;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement;
using ScaAppClient.ServiceClients.ProjectManagement;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.ScanService;
using ScaAppClient.ServiceClients.Settings;

namespace ScaAppClient
{
    public sealed class ScaAppClientRegistrar : Module
    {
        private readonly IScaAppClientConfiguration _scaAppClientConfiguration;

        public ScaAppClientRegistrar(IScaAppClientConfiguration scaAppClientConfiguration)
        {
            _scaAppClientConfiguration = scaAppClientConfiguration;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // The instance is registered, not constructed, so the container hands out this same
            // configuration object every time it is resolved.
            builder.RegisterInstance(_scaAppClientConfiguration).AsSelf().As<IScaAppClientConfiguration>();

            // Sharing one access control client lets a single AuthenticateAsync call serve the
            // token requests that RestClientService makes later.
            builder.RegisterType<AccessControlClient>().As<IAccessControlClient>().SingleInstance();
            // RestClientService is shared as well, so every service client draws its clients from
            // the same proxy and access control sources.
            builder.RegisterType<RestClientService>().As<IRestClientService>().SingleInstance();
            builder.RegisterType<ScanRunnerClient>().As<IScanRunnerClient>().SingleInstance();
            builder.RegisterType<RiskManagementServiceClient>().As<IRiskManagementServiceClient>().SingleInstance();
            builder.RegisterType<ProjectManagementServiceClient>().As<IProjectManagementServiceClient>().SingleInstance();
            builder.RegisterType<PolicyManagementServiceClient>().As<IPolicyManagementServiceClient>().SingleInstance();
            builder.RegisterType<RiskReportExporterService>().As<IRiskReportExporter>().SingleInstance();
            builder.RegisterType<ReportFileSystemHelper>().As<IRiskReportFileSystemHelper>().SingleInstance();
            builder.RegisterType<SettingsServiceClient>().As<ISettingsServiceClient>().SingleInstance();
        }
    }
}
