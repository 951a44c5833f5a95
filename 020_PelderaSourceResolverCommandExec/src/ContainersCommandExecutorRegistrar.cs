/*
 * An Autofac module that registers the local executor, then decorates ICommandExecutor with
 * ContainerCommandExecutor. As a result, every resolved executor routes through container
 * selection. The container config is read from environment variables while the module loads, and
 * it decides between the Kubernetes and Docker command factories.
 */
using Autofac;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.Container.CommandsFactory;
using Peldera.SourceResolver.CommandExecution.Container.CommandsFactory.Docker;
using Peldera.SourceResolver.CommandExecution.Container.CommandsFactory.Kubernetes;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.Local;

namespace Peldera.SourceResolver.CommandExecution.Container;

public sealed class ContainersCommandExecutorRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterModule<LocalCommandExecutorRegistrar>();

        // ContainerInitializer also receives the decorated executor, which is why its Start
        // request uses the Default environment.
        builder.RegisterDecorator<ContainerCommandExecutor, ICommandExecutor>();

        builder.RegisterType<ExecutionEnvironmentDataProvider>().AsImplementedInterfaces().InstancePerDependency();
        builder.RegisterConfiguration<IPackageManagerImagesConfiguration>();

        RegisterCommandFactories(builder);
    }

    private static void RegisterCommandFactories(ContainerBuilder builder)
    {
        // The config is read once here, so IsKubernetes is fixed for the life of the built
        // container.
        var containerConfig = ConfigurationProvider.LoadFromEnvironmentVariables<IContainerConfig>();

        builder.RegisterInstance(containerConfig).AsImplementedInterfaces();

        if (containerConfig.IsKubernetes)
        {
            builder.RegisterConfiguration<IKubernetesConfiguration>();
            builder.RegisterType<KubernetesCommandsFactory>().AsImplementedInterfaces().InstancePerDependency();
        }
        else
        {
            builder.RegisterType<DockerCommandsFactory>().AsImplementedInterfaces().InstancePerDependency();
        }

        // AsImplementedInterfaces exposes IStartable, so Autofac runs Start once, on the single
        // instance, when the container is built.
        builder.RegisterType<ContainerInitializer>().AsImplementedInterfaces().SingleInstance();
    }
}
