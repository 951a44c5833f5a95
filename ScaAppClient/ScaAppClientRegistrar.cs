/*
 * Autofac module that wires up the client's services. It registers the supplied configuration
 * instance, pulls in the access control registrations from their own module, and maps each service
 * client and helper to its interface. The configuration must be given to the constructor before
 * the module is loaded, because clients such as SettingsServiceClient take it as a constructor
 * dependency.
 */
using Autofac;
using ScaAppClient.FileSystem;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.BffClient;
using ScaAppClient.ServiceClients.PolicyManagement;
using ScaAppClient.ServiceClients.ProjectManagement;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.ScanService;
using ScaAppClient.ServiceClients.Settings;
using RiskReportExporterService = ScaAppClient.ServiceClients.ReportExporter.RiskReportExporterService;

namespace ScaAppClient;

/// <summary>
///     The actual IoC registrations (implementation details are excluded from API so users of <see cref="ScaAppClient" />
///     aren't required to be aware of specific needs in building it)
/// </summary>

public sealed class ScaAppClientRegistrar : Module
{
	private readonly IScaAppClientConfiguration _scaAppClientConfiguration;

	public ScaAppClientRegistrar(IScaAppClientConfiguration scaAppClientConfiguration)
	{
		_scaAppClientConfiguration = scaAppClientConfiguration;
	}


	protected override void Load(ContainerBuilder builder)
	{
		// Registering the existing instance as both the interface and its concrete type lets
		// consumers resolve either, and both resolve to this same object.
		builder.RegisterInstance(_scaAppClientConfiguration)
			.As<IScaAppClientConfiguration>()
			.AsSelf();
		builder.RegisterModule<AccessControlRegistrar>();
		// Every registration from here on is SingleInstance, so one shared instance per container
		// serves all consumers. RestClientService still requests a token for each client it
		// creates, so sharing it does not fix a single token.
		builder.RegisterType<RestClientService>().As<IRestClientService>().SingleInstance();
		builder.RegisterType<ScanRunnerClient>().As<IScanRunnerClient>().SingleInstance();
		builder.RegisterType<RiskManagementServiceClient>().As<IRiskManagementServiceClient>().SingleInstance();
		builder.RegisterType<ProjectManagementServiceClient>().As<IProjectManagementServiceClient>().SingleInstance();
		builder.RegisterType<PolicyManagementServiceClient>().As<IPolicyManagementServiceClient>().SingleInstance();
		builder.RegisterType<RiskReportExporterService>().As<IRiskReportExporter>().SingleInstance();
		builder.RegisterType<ReportFileSystemHelper>().As<IRiskReportFileSystemHelper>().SingleInstance();
		builder.RegisterType<SettingsServiceClient>().As<ISettingsServiceClient>().SingleInstance();
		builder.RegisterType<BffServiceClient>().As<IBffServiceClient>().SingleInstance();
		builder.RegisterType<ExportServiceClient>().As<IExportServiceClient>().SingleInstance();
		builder.RegisterType<ReportDownloader>().As<IReportDownloader>().SingleInstance();
	}
}
