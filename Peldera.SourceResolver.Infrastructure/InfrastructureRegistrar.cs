/*
 * Autofac module that maps the infrastructure layer's interfaces to their concrete types, then
 * registers storage clients. It also holds the abstract base exception for scan errors. Load runs
 * when the module is added to a ContainerBuilder, and each registration fixes a lifetime.
 * InstancePerDependency types get a fresh object per resolve, SingleInstance providers share one
 * object for the container, and InstancePerLifetimeScope services and collectors get one object
 * per scope. RegisterStorage runs last and supplies no-op storage clients when cloud storage is
 * turned off.
 */
using System;
using Autofac;
using System.IO.Abstractions;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Abstractions.Null;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.NetRc;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure;

public sealed class InfrastructureRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Fails fast on a null builder before any registration is attempted.
        ArgumentNullException.ThrowIfNull(builder);

        // Adapters and helpers registered InstancePerDependency are not shared, so each consumer
        // gets its own instance.
        builder.RegisterType<ClientProxyService>().As<IClientProxyService>().InstancePerDependency();
        builder.RegisterType<System.IO.Abstractions.FileSystem>().As<IFileSystem>().InstancePerDependency();
        builder.RegisterType<RestClient>().As<IRestClient>().InstancePerDependency();
        builder.RegisterType<OperatingSystemProvider>().As<IOperatingSystemProvider>().InstancePerDependency();
        builder.RegisterType<EnvironmentVariableProvider>().As<IEnvironmentVariableProvider>().InstancePerDependency();
        // From here the context providers are SingleInstance, so state they hold is kept on one
        // object for the container's whole life.
        builder.RegisterType<UserContextProvider>().As<IUserContextProvider>().SingleInstance();
        builder.RegisterType<ScanArgumentsProvider>().As<IScanArgumentsProvider>().SingleInstance();
        builder.RegisterType<ProjectContextProvider>().As<IProjectContextProvider>().SingleInstance();
        builder.RegisterType<DeltaScanContextProvider>().As<IDeltaScanContextProvider>().SingleInstance();
        builder.RegisterType<EmbeddedResourceProvider>().As<IEmbeddedResourceProvider>().SingleInstance();
        builder.RegisterType<CancellationTokenProvider>().As<ICancellationTokenProvider>().SingleInstance();
        builder.RegisterType<FeatureFlagsProvider>().As<IFeatureFlagsProvider>().SingleInstance();
        builder.RegisterType<CustomFeatureFlagsEvaluator>().As<ICustomFeatureFlagsEvaluator>().InstancePerDependency();
        builder.RegisterType<NetRcParser>().As<INetRcParser>().SingleInstance();
        // The NetRc service and the collectors below are InstancePerLifetimeScope, so each
        // lifetime scope gets its own instance and its own collected data.
        builder.RegisterType<NetRcService>().As<INetRcService>().InstancePerLifetimeScope();
        builder.RegisterType<ExecutionTimeCollector>().As<IExecutionTimeCollector>().InstancePerDependency();
        builder.RegisterType<ResultsDataCollector>().As<IResultsDataCollector>().InstancePerLifetimeScope();
        builder.RegisterType<DeltaScanCollector>().As<IDeltaScanCollector>().InstancePerLifetimeScope();
        builder.RegisterType<ExecutionEnvironmentCollector>().As<IExecutionEnvironmentCollector>().InstancePerLifetimeScope();
        builder.RegisterType<CustomConverter>().As<ICustomConverter>().InstancePerLifetimeScope();
        RegisterStorage(builder);
    }

    /// <summary>
    /// Reads IStorageConfig and, only when UseCloudStorage is false, registers no-op clients; with
    /// cloud storage on, this method registers no IStorageClient at all.
    /// </summary>
    private static void RegisterStorage(ContainerBuilder builder)
    {
        builder.RegisterConfiguration<IStorageConfig>();
        if (!builder.RegisterConfiguration<IStorageConfig>().UseCloudStorage)
        {
            // Two separate SingleInstance registrations of the same type: the unnamed one answers
            // plain IStorageClient requests, the named one answers requests keyed by "MANIFESTS".
            builder.RegisterType<NullStorageClient>().As<IStorageClient>().SingleInstance();
            builder.RegisterType<NullStorageClient>().Named<IStorageClient>("MANIFESTS").SingleInstance();
        }
    }
}

/// <summary>
/// Abstract, so only derived scan exceptions are thrown; the constructor requires both a message
/// and the inner exception that caused it.
/// </summary>
public abstract class ScanException : Exception
{
    protected ScanException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
