/*
 * Registers the access-control client, both external authentication strategies and the token
 * parser as singletons under their interfaces. Autofac then supplies the two strategies together
 * as the IEnumerable<IExternalAuth> that the client's constructor takes.
 */
#region Usings

using Autofac;
using ScaAppClient.ServiceClients.AccessControl.ExternalAuthentication;
using ScaAppClient.ServiceClients.AccessControl.TokenParser;

#endregion

namespace ScaAppClient.ServiceClients.AccessControl;

public class AccessControlRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<AccessControlClient>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<SamlAuth>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<MasterAccessControlAuth>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<AccessControlTokenParser>().AsImplementedInterfaces().SingleInstance();
    }
}
