// Stand-in for the MediatR.Extensions.Autofac.DependencyInjection package (not served by the NuGet
// registry here): registers MediatR 12's Mediator and the request/notification handlers of the
// given assemblies in an Autofac ContainerBuilder. Only the members the program calls.
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using MediatR.Extensions.Autofac.DependencyInjection.Builder;

namespace MediatR.Extensions.Autofac.DependencyInjection.Builder
{
    public sealed class MediatRConfiguration
    {
        internal MediatRConfiguration(Assembly[] handlersFromAssemblies, bool registerOpenGenericHandlers)
        {
            HandlersFromAssemblies = handlersFromAssemblies;
            RegisterOpenGenericHandlers = registerOpenGenericHandlers;
        }

        public Assembly[] HandlersFromAssemblies { get; }

        public bool RegisterOpenGenericHandlers { get; }
    }

    public sealed class MediatRConfigurationBuilder
    {
        private readonly Assembly[] _assemblies;
        private bool _registerOpenGenericHandlers;

        private MediatRConfigurationBuilder(Assembly[] assemblies) => _assemblies = assemblies;

        public static MediatRConfigurationBuilder Create(params Assembly[] handlersFromAssemblies) => new(handlersFromAssemblies);

        public MediatRConfigurationBuilder WithAllOpenGenericHandlerTypesRegistered()
        {
            _registerOpenGenericHandlers = true;
            return this;
        }

        public MediatRConfiguration Build() => new(_assemblies, _registerOpenGenericHandlers);
    }
}

namespace MediatR.Extensions.Autofac.DependencyInjection
{
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Only request and notification handlers are scanned. The package also registers stream
        /// request handlers, pre- and post-processors and exception handlers found in the given
        /// assemblies, and this stub leaves those unregistered.
        /// </summary>
        private static readonly Type[] HandlerTypes =
            [typeof(IRequestHandler<,>), typeof(IRequestHandler<>), typeof(INotificationHandler<>)];

        public static ContainerBuilder RegisterMediatR(this ContainerBuilder builder, MediatRConfiguration configuration)
        {
            builder.RegisterType<Mediator>().As<IMediator>().As<ISender>().As<IPublisher>().InstancePerLifetimeScope();
            builder.Register<IServiceProvider>(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>()))
                .InstancePerLifetimeScope();

            foreach (var handlerType in HandlerTypes)
            {
                builder.RegisterAssemblyTypes(configuration.HandlersFromAssemblies)
                    .AsClosedTypesOf(handlerType)
                    .InstancePerDependency();
                if (configuration.RegisterOpenGenericHandlers)
                {
                    builder.RegisterAssemblyOpenGenericTypes(configuration.HandlersFromAssemblies)
                        .Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerType))
                        .As(handlerType)
                        .InstancePerDependency();
                }
            }

            return builder;
        }
    }
}
