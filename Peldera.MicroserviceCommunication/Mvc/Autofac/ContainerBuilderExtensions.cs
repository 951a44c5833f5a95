/*
 * Registers MicroserviceRestClient as IMicroserviceRestClient in Autofac: one shared instance when
 * singleInstance is true, otherwise Autofac's default of a new instance per dependency.
 */
using Peldera.MicroserviceCommunication.ApiClient;

namespace Peldera.MicroserviceCommunication.Mvc.Autofac;

public static class ContainerBuilderExtensions
{
    /// <summary>Registers the REST client the services use to call each other.</summary>
    public static global::Autofac.ContainerBuilder RegisterMicroserviceCommunication(this global::Autofac.ContainerBuilder builder, bool singleInstance)
    {
        var registration = global::Autofac.RegistrationExtensions.RegisterType<MicroserviceRestClient>(builder).As<IMicroserviceRestClient>();
        if (singleInstance)
        {
            registration.SingleInstance();
        }

        return builder;
    }
}
