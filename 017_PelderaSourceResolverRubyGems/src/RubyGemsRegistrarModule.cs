/*
 * Autofac module that registers this assembly's types for the dependency resolution pipeline.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.BuildPipeline;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.RubyGems
{
    [ExcludeFromCodeCoverage]
    public sealed class RubyGemsRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Every type in the assembly is exposed through all of its interfaces, and a new
            // instance is made per resolve.
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // Also registered under its type name, the same string RubyGemsResolveOptions passes
            // to its base constructor.
            builder.RegisterType<RubyGemsDependencyResolver>()
                .Named<IDependencyResolver>(nameof(RubyGemsDependencyResolver));
        }
    }
}
