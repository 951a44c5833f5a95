/*
 * Registers the infrastructure services with an Autofac container when the module is loaded. The
 * proxy, file system, REST and operating system services get a new instance on every resolve. The
 * user context, scan argument and project context providers are single shared instances. The user
 * context and scan argument providers keep their value in an AsyncLocal, so one shared object
 * still gives each async flow its own value.
 */
using Autofac;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure;

public sealed class InfrastructureRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ClientProxyService>()
            .As<IClientProxyService>()
            .InstancePerDependency();

        // The full name is needed because, inside this namespace, the bare name FileSystem
        // resolves to the imported FileSystem namespace rather than the class.
        builder.RegisterType<Peldera.SourceResolver.Infrastructure.FileSystem.FileSystem>()
            .As<IFileSystem>()
            .InstancePerDependency();

        builder.RegisterType<RestClient>()
            .As<IRestClient>()
            .InstancePerDependency();

        builder.RegisterType<OperatingSystemProvider>()
            .As<IOperatingSystemProvider>()
            .InstancePerDependency();

        // One shared instance is required so that a SetUserContext call and a later GetUserContext
        // call, made through different resolves, reach the same AsyncLocal.
        builder.RegisterType<UserContextProvider>()
            .As<IUserContextProvider>()
            .SingleInstance();

        builder.RegisterType<ScanArgumentsProvider>()
            .As<IScanArgumentsProvider>()
            .SingleInstance();

        builder.RegisterType<ProjectContextProvider>()
            .As<IProjectContextProvider>()
            .SingleInstance();

        // AsImplementedInterfaces exposes the evaluator under every interface it implements, and
        // no lifetime is given, so Autofac's default of a new instance per dependency applies.
        builder.RegisterType<CustomFeatureFlagsEvaluator>()
            .AsImplementedInterfaces();
    }
}
