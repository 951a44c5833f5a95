/*
 * Runs several Module instances as one module, composing them through an Autofac container.
 * AddModules registers each type as a singleton, builds the container, resolves the modules in the
 * given order and links each to the manager's token, so LoadAutofacRegistrars must be called
 * before it. Starting completes every module's StartAsync before launching tasks. Stopping cancels
 * the shared token, then stops the modules in reverse order.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;

namespace Peldera.Infra
{
    [Obsolete("Only used by topaz should be deleted")]
    public abstract class ModuleManager : Module
    {
        private readonly System.Collections.Generic.List<Module> _modules;
        private readonly ContainerBuilder _containerBuilder;

        private IContainer _container;

        protected ModuleManager()
        {
            _modules = new System.Collections.Generic.List<Module>();
            _containerBuilder = new ContainerBuilder();

            // Lets resolved modules take the manager's CancellationToken as a constructor
            // argument.
            _containerBuilder
                .Register(_ => CancellationToken)
                .As<CancellationToken>();
        }

        protected override async Task OnStartAsync()
        {
            // Two passes: every module finishes starting before the first module's tasks are
            // launched.
            foreach (var module in _modules)
            {
                await module.StartAsync();
            }

            foreach (var module in _modules)
            {
                module.StartTasks();
            }
        }

        protected override async Task OnStopAsync()
        {
            // Cancelled first so that task loops tied to the linked tokens can end while each
            // module's StopAsync awaits them.
            CancellationTokenSource.Cancel();
            foreach (var module in Enumerable.Reverse(_modules))
            {
                // A failure in one module is discarded so that the remaining modules are still
                // stopped.
                try
                {
                    await module.StopAsync();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        protected void AddModules(params Type[] moduleTypes)
        {
            Ensure.NotNullOrEmpty(nameof(moduleTypes), moduleTypes);

            foreach (var moduleType in moduleTypes)
            {
                // SingleInstance gives one shared instance per module type.
                // PreserveExistingDefaults keeps earlier registrations as the defaults for shared
                // interfaces.
                _containerBuilder
                    .RegisterType(moduleType)
                    .AsSelf()
                    .AsImplementedInterfaces()
                    .SingleInstance()
                    .PreserveExistingDefaults();
            }

            // Autofac builds a ContainerBuilder only once, so AddModules supports a single call.
            _container = _containerBuilder.Build();

            try
            {
                // Each type must derive from Module, or the cast throws.
                _modules.AddRange(moduleTypes.Select(type => (Module)_container.Resolve(type)));
            }
            catch (DependencyResolutionException ex)
            {
                ex.HandleAndThrow();
            }

            foreach (var module in _modules)
            {
                // Runs while each module is still Creating, the only state in which it accepts the
                // token.
                module.RegisterCancellationToken(CancellationToken);
            }
        }

        protected void LoadAutofacRegistrars(params Autofac.Module[] autofacRegistrars)
        {
            foreach (var autofacRegistrar in autofacRegistrars)
            {
                _containerBuilder.RegisterModule(autofacRegistrar);
            }
        }
    }
}
