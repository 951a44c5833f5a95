/*
 * Builds a settings object of type T from environment variables only, registers that one instance
 * in the Autofac container as T, and returns it for use during setup.
 */
using Autofac;

namespace Peldera.Infra
{
    public static class AutofacConfigurationExtensions
    {
        public static T RegisterConfiguration<T>(this ContainerBuilder containerBuilder) where T : class
        {
            var configurationProvider = new ConfigurationProvider();
            var config = configurationProvider.LoadFromEnvironmentVariables<T>();
            containerBuilder.RegisterInstance(config).As<T>().SingleInstance();
            return config;
        }
    }
}
