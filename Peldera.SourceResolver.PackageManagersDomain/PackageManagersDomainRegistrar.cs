/*
 * Autofac module that registers the assembly's types under their interfaces with a new instance
 * per resolve. It wraps IConfigurationManager in a legacy decorator and registers the MediatR
 * handlers found in the same assembly.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using Autofac.Features.Scanning;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;
using MediatR.Extensions.Autofac.DependencyInjection;
using MediatR.Extensions.Autofac.DependencyInjection.Builder;

namespace Peldera.SourceResolver.PackageManagersDomain;

public sealed class PackageManagersDomainRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // WithAttributeFiltering lets constructors choose keyed services through filter
        // attributes.
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .WithAttributeFiltering()
            .Where(x => x != typeof(LegacyConfigurationFileManager))
            .AsImplementedInterfaces()
            .InstancePerDependency();
        
        // Excluded from the scan above so that it serves only as a decorator around the registered
        // IConfigurationManager.
        builder.RegisterDecorator<LegacyConfigurationFileManager, IConfigurationManager>();
        
        var scaMediatRConfiguration = MediatRConfigurationBuilder
            .Create(typeof(IAssemblyAnchor).Assembly)
            .WithAllOpenGenericHandlerTypesRegistered()
            .Build();
        builder.RegisterMediatR(scaMediatRConfiguration);
    }
}
