/*
 * Registers the infrastructure services with an Autofac container, mapping each implementation to
 * the interface that callers resolve. Lifetimes differ between registrations. Stateless helpers
 * are built fresh on every resolve. The user context, scan arguments, project context,
 * cancellation and .netrc parser registrations are shared container-wide. The .netrc service and
 * the results collector are shared within one lifetime scope.
 */
using Autofac;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.NetRc;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure
{
    public sealed class InfrastructureRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            _ = builder.RegisterType<ClientProxyService>().As<IClientProxyService>().InstancePerDependency();
            _ = builder.RegisterType<FileSystem.FileSystem>().As<IFileSystem>().InstancePerDependency();
            _ = builder.RegisterType<RestClient>().As<IRestClient>().InstancePerDependency();
            _ = builder.RegisterType<OperatingSystemProvider>().As<IOperatingSystemProvider>().InstancePerDependency();
            // UserContextProvider and CancellationTokenProvider keep their values in AsyncLocal
            // storage, so one shared instance still gives each async flow its own value.
            _ = builder.RegisterType<UserContextProvider>().As<IUserContextProvider>().SingleInstance();
            _ = builder.RegisterType<ScanArgumentsProvider>().As<IScanArgumentsProvider>().SingleInstance();
            _ = builder.RegisterType<ProjectContextProvider>().As<IProjectContextProvider>().SingleInstance();
            _ = builder.RegisterType<CancellationTokenProvider>().As<ICancellationTokenProvider>().SingleInstance();
            // No lifetime is given here, so Autofac's default applies and a new evaluator is built
            // on each resolve. It answers for every interface the class implements.
            _ = builder.RegisterType<CustomFeatureFlagsEvaluator>().AsImplementedInterfaces();
            _ = builder.RegisterType<NetRcParser>().As<INetRcParser>().SingleInstance();
            _ = builder.RegisterType<NetRcService>().As<INetRcService>().InstancePerLifetimeScope();
            _ = builder.RegisterType<ExecutionTimeCollector>().As<IExecutionTimeCollector>().InstancePerDependency();
            _ = builder.RegisterType<ResultsDataCollector>().As<IResultsDataCollector>().InstancePerLifetimeScope();
        }
    }
}
