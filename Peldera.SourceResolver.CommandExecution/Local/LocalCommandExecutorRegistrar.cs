/*
 * Autofac module that registers the local process manager and command executor as single
 * instances, shared by every resolution from the container.
 */
using Autofac;

namespace Peldera.SourceResolver.CommandExecution.Local;

public sealed class LocalCommandExecutorRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ProcessManager>().As<IProcessManager>().SingleInstance();
        builder.RegisterType<LocalCommandExecutor>().As<ICommandExecutor>().SingleInstance();
    }
}
