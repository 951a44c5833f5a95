using Autofac;
using Autofac.Features.AttributeFilters;
using Autofac.Features.Scanning;
using Peldera.SourceResolver.PackageManagersDomain.CloudConnections;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager.Services;
using MediatR.Extensions.Autofac.DependencyInjection;
using MediatR.Extensions.Autofac.DependencyInjection.Builder;

namespace Peldera.SourceResolver.PackageManagersDomain;

public sealed class PackageManagersDomainRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .WithAttributeFiltering()
            .Where(x => x != typeof(IntegrationsConfigurationMapper))
            .Where(x => x != typeof(LegacyConfigurationFileManager))
            .Where(x => x != typeof(CxLinkCloudConnectionsClient))
            .Where(x => x != typeof(RegistriesConfiguration))
            .AsImplementedInterfaces()
            .InstancePerDependency();
        builder.RegisterType<IntegrationsConfigurationMapper>().SingleInstance();
        
        builder.RegisterDecorator<LegacyConfigurationFileManager, IConfigurationManager>();
        builder.RegisterDecorator<RegistriesConfiguration, IRegistriesConfiguration>();
        
        builder.RegisterDecorator<CxLinkCloudConnectionsClient, ICloudConnectionsClient>();
        
        var scaMediatRConfiguration = MediatRConfigurationBuilder
            .Create(typeof(IAssemblyAnchor).Assembly)
            .WithAllOpenGenericHandlerTypesRegistered()
            .Build();
        builder.RegisterMediatR(scaMediatRConfiguration);
    }
}
