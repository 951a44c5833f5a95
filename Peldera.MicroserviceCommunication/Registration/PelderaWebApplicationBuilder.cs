/*
 * Builds ASP.NET Core hosts for a microservice. The public entry points first run a command-line
 * health probe that may end the process, then create a WebApplicationBuilder and pass it to
 * InternalBuilder. InternalBuilder binds the service configuration from IConfiguration, sets up
 * logging, optional OpenTelemetry, response compression and Swagger, and registers the shared
 * communication singletons. The bound PelderaMicroserviceConfiguration is both registered as a
 * singleton and read directly while the builder is configured. The testing entry points reuse
 * RegisterMicroserviceCommunication with either bound or hard-coded configuration, and the Build
 * extension adds the default exception handler.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Peldera.Infra;
using Peldera.Logging.Formatters;
using Peldera.Logging.Registration;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using Peldera.MicroserviceCommunication.Configuration;
using Peldera.MicroserviceCommunication.Mvc;
using Peldera.MicroserviceCommunication.Mvc.Auth;
using Peldera.MicroserviceCommunication.Mvc.Configuration;
using Peldera.MicroserviceCommunication.Mvc.ErrorHandling;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Peldera.MicroserviceCommunication.Registration;

public static class PelderaWebApplicationBuilder
{
    [Obsolete("Prefer using Create method instead.")]
    public static WebApplicationBuilder CreateWithAutofac(string[] args,
        Action<ContainerBuilder> configureDelegate,
        Action<MeterProviderBuilder>? metricsConfigureDelegate = null,
        Action<TracerProviderBuilder>? tracingConfigureDelegate = null)
    {
        // Runs before any host exists, so a "healthcheck" invocation exits here without building
        // the application.
        SelfHealthCheck(args);
        var webBuilder = WebApplication.CreateBuilder(args);
        webBuilder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureContainer<ContainerBuilder>(containerBuilder =>
            {
                // The caller's registrations run first; DefaultExceptionHandler is registered
                // afterwards, and under Autofac's last-registration-wins rule it becomes the
                // resolved IExceptionHandler.
                configureDelegate(containerBuilder);
                containerBuilder.RegisterType<DefaultExceptionHandler>().As<IExceptionHandler>().SingleInstance();
            });
        return webBuilder.InternalBuilder(metricsConfigureDelegate, tracingConfigureDelegate);
    }
    
    public static WebApplicationBuilder Create(string[] args,
        Action<MeterProviderBuilder>? metricsConfigureDelegate = null, Action<TracerProviderBuilder>? tracingConfigureDelegate = null)
    {
        // Same pipeline as the Autofac variant but keeps the default service provider, so no
        // exception handler is registered until Build is called.
        SelfHealthCheck(args);
        return WebApplication.CreateBuilder(args)
            .InternalBuilder(metricsConfigureDelegate, tracingConfigureDelegate);
    }
    
    public static IHostBuilder CreateTestingHostWithAutofac(Action<ContainerBuilder> configureDelegate)
    {
        // ConfigureServices receives the host's default configuration, so the testing dependencies
        // are bound from it rather than from the hard-coded fallback.
        return Host
            .CreateDefaultBuilder()
            .ConfigureServices((context, services) => { services.RegisterTestingDependencies(context.Configuration); })
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureContainer(configureDelegate);
    }

    public static IServiceCollection RegisterTestingDependencies(this IServiceCollection services, IConfiguration? configuration = null)
    {
        services.RegisterPelderaLoggerDependencies();
        services.AddSingleton<IErrorsResolver, DefaultErrorsResolver>();
        
        // With no configuration, a fixed config is used that turns off OpenTelemetry, OpenAPI and
        // compression, so tests need no collector or environment settings.
        if(configuration is not null)
            services.AddPelderaMicroserviceConfiguration(configuration, out _);
        else
        {
            PelderaMicroserviceConfiguration testConfig = new()
            {
                ServiceName = "TestService",
                Version = "1.0.0",
                Environment = "Test",
                EnableOtel = false,
                EnableOpenApi = false,
                EnableResponseCompression = false
            };
            services.AddSingleton(testConfig);
        }
        
        services.RegisterMicroserviceCommunication();
        return services;
    }
    
    /// <summary>
    /// Everything here is a singleton, including the middleware types, so each is created once per
    /// container and shared across requests.
    /// </summary>
    public static IServiceCollection RegisterMicroserviceCommunication(this IServiceCollection services)
    {
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        services.AddSingleton<IAuthorizationTokenAccessor, AuthorizationTokenAccessor>()
            .AddSingleton<IRequestContextAccessor, RequestContextAccessor>()
            .AddSingleton<ICurrentAuthenticationProvider, RequestContextAuthenticationProvider>()
            .AddSingleton<IHttpCurrentAuthenticationProvider, HttpCurrentAuthenticationProvider>()
            .AddSingleton<IHttpRequestContextCreator, HttpRequestContextCreator>()
            .AddSingleton<IRequestHeadersCreator, RequestContextHeadersCreator>()
            .AddSingleton<RequestContextMiddleware>()
            .AddSingleton<SecurityHeadersMiddleware>()
            .AddSingleton<AuthenticationMiddleware>()
            .AddSingleton<LogContextEnrichmentMiddleware>()
            .AddSingleton<ApmContextEnrichmentMiddleware>()
            .AddSingleton<ICurrentTenantDimensionsProvider, CurrentTenantDimensionsProvider>();

        // Environment variables are read once, at registration time; later changes to them are not
        // seen by the registered instance.
        IMicroserviceCommunicationConfiguration microserviceCommunicationConfig = Peldera.Infra.ConfigurationProvider.LoadFromEnvironmentVariables<IMicroserviceCommunicationConfiguration>();
        services.AddSingleton(microserviceCommunicationConfig);

        services.AddSingleton<IMicroserviceRestClientState, MicroserviceRestClientState>()
            .AddSingleton<IMicroserviceRestClient, MicroserviceRestClient>()
            .AddSingleton<IRestSharpClientCreator, RestSharpClientCreator>()
            .AddSingleton<IRestSharpRequestExecutor, RestSharpRequestExecutor>()
            .AddSingleton<IRestSharpRequestFactory, RestSharpRequestFactory>();
        
        return services;
    }

    /// <summary>
    /// Adds the handler only when builder.Services holds no descriptor pairing IExceptionHandler
    /// with DefaultExceptionHandler.
    /// </summary>
    public static WebApplication Build(this WebApplicationBuilder builder)
    {
        if (builder.Services.Any(s => s.ServiceType == typeof(IExceptionHandler) && s.ImplementationType == typeof(DefaultExceptionHandler)) is false)
            builder.Services.AddExceptionHandler<DefaultExceptionHandler>();
        // Binds to WebApplicationBuilder's own instance Build, because instance methods take
        // precedence over extension methods, so this does not recurse.
        return builder.Build();
    }
            
    private static void SelfHealthCheck(string[] args)
    {
        // The probe needs at least two arguments, one of them exactly "healthcheck"; any other
        // command line falls through to normal startup.
        if (args.Length < 2 || args.Contains("healthcheck") is false)
            return;
                
        try
        {
            Console.WriteLine("Running health check.");
            Console.WriteLine("Command line arguments: " + string.Join(" ", args));
                    
            // Reads the argument after "healthcheck". If "healthcheck" is the last argument, the
            // indexing throws, and the catch below exits with code 1.
            string configuration = args[Array.IndexOf(args, "healthcheck") + 1];
            Uri healthCheckPath = configuration switch
            {
                var portStr when int.TryParse(portStr, out int port) => new Uri($"http://localhost:{port}/health"),
                var uri when Uri.TryCreate(uri, UriKind.Absolute, out Uri? absoluteUri) => absoluteUri,
                _ => throw new ArgumentException("Invalid port or Uri provided: healthcheck command requires a configuration.")
            };
            Console.WriteLine($"Health check URL: {healthCheckPath}");
            
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            // Sends Connection: close so the probe does not hold a pooled connection open before
            // the process exits.
            httpClient.DefaultRequestHeaders.ConnectionClose = true;
            var llhHeaders = httpClient.GetAsync(healthCheckPath).GetAwaiter().GetResult();
            using var reader = new StreamReader(llhHeaders.Content.ReadAsStream());
            string responsePayload = reader.ReadToEnd();
            Console.WriteLine($"Health check response: [{llhHeaders.StatusCode}] {responsePayload}");
            // The body is read and logged whatever the status. The exit code is 0 for a 2xx status
            // and 1 for anything else.
            Environment.Exit(llhHeaders.IsSuccessStatusCode ? 0 : 1);
        }
        catch (Exception e)
        {
            Console.WriteLine("Health check execution thew an exception: " + e.Message);
            Console.WriteLine(e.StackTrace);
            Environment.Exit(1);
        }
    }
    
    /// <summary>
    /// Configuration is bound first because the logger, OpenTelemetry, compression and Swagger
    /// steps all read serviceConfig.
    /// </summary>
    private static WebApplicationBuilder InternalBuilder(this WebApplicationBuilder builder,Action<MeterProviderBuilder>? metricsConfigureDelegate = null, Action<TracerProviderBuilder>? tracingConfigureDelegate = null)
    {
        builder.AddPelderaMicroserviceConfiguration(out PelderaMicroserviceConfiguration serviceConfig);
        builder.ConfigurePelderaLogger(opts =>
            {
                opts.ServiceName = serviceConfig.ServiceName;
                opts.Version = serviceConfig.Version;
            }, useApmTransmitter: true);
        
        // Being enabled is necessary but not sufficient: ConfigureOpenTelemetry still returns
        // early when no OTLP endpoint is configured.
        if (serviceConfig.EnableOtel)
            builder.ConfigureOpenTelemetry(serviceConfig, metricsConfigureDelegate, tracingConfigureDelegate);

        if (serviceConfig.EnableResponseCompression)
            builder.Services.AddResponseCompression(options =>
            {
                // Compression over HTTPS is off unless the config explicitly enables it.
                options.EnableForHttps = serviceConfig.EnableResponseCompressionForHttps;
            });
        
        if (serviceConfig.EnableOpenApi)
        {
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen(c =>
            {
                // The document is registered under the name "openapi", so with Swashbuckle's
                // default route its JSON is served at /swagger/openapi/swagger.json.
                c.SwaggerDoc("openapi", new OpenApiInfo { Title = "DormeVia " + serviceConfig.ServiceName, Description = "DormeVia " + serviceConfig.ServiceName + " REST API" });
                c.EnableAnnotations();
            });
        }

        builder.Services.AddHealthChecks();
        // The IErrorsResolver registration is repeated in RegisterTestingDependencies, so both
        // paths resolve the same implementation.
        builder.Services.AddSingleton<IErrorsResolver, DefaultErrorsResolver>();
        builder.Services.RegisterMicroserviceCommunication();

        return builder;
    }

    private static PelderaMicroserviceConfiguration AddPelderaMicroserviceConfiguration(this IHostApplicationBuilder builder, out PelderaMicroserviceConfiguration serviceConfig)
        => builder.Services.AddPelderaMicroserviceConfiguration(builder.Configuration, out serviceConfig);

    private static PelderaMicroserviceConfiguration AddPelderaMicroserviceConfiguration(this IServiceCollection services, IConfiguration configuration, out PelderaMicroserviceConfiguration serviceConfig)
    {
        // Binds the whole configuration root, not a named section, onto the settings type.
        serviceConfig = configuration.Get<PelderaMicroserviceConfiguration>()!;
        services.AddSingleton(serviceConfig);
        return serviceConfig;
    }
    
    private static IHostApplicationBuilder ConfigureOpenTelemetry(this IHostApplicationBuilder builder, PelderaMicroserviceConfiguration pelderaMicroserviceConfig,
        Action<MeterProviderBuilder>? metricsConfigureDelegate = null, Action<TracerProviderBuilder>? tracingConfigureDelegate = null)
    {
        // A missing or blank endpoint leaves OpenTelemetry unregistered entirely, with no metrics,
        // no tracing and no resource.
        string otlpEndpoint = builder.Configuration.GetValue("OTEL_EXPORTER_OTLP_ENDPOINT", "")!;
        if (string.IsNullOrWhiteSpace(otlpEndpoint)) return builder;

        bool useStandardConfigs = otlpEndpoint.StartsWith("http");
        if (useStandardConfigs is false) otlpEndpoint = "http://" + otlpEndpoint;

        bool hasEcsAgent = string.IsNullOrWhiteSpace(builder.Configuration.GetValue<string>("ECS_AGENT_URI")) is false;
        string machineAddress = builder.Configuration.GetValue("Hostname", Environment.MachineName)!;
        // The instance source is ECS_AGENT_URI when set, otherwise the Hostname setting, otherwise
        // the machine name.
        string labMachineValue = builder.Configuration.GetValue<string>("ECS_AGENT_URI", machineAddress)!;
        // Takes the text after the last slash: a value ending in "/v3/task-1" yields "task-1".
        // With no slash, LastIndexOf returns -1 and the whole value is kept.
        string instanceId = labMachineValue[(labMachineValue.LastIndexOf('/') + 1)..];
        var openTelemetryBuilder = builder.Services.AddOpenTelemetry()
            .ConfigureResource(r => ResourceConfiguration(r, pelderaMicroserviceConfig, hasEcsAgent, instanceId));
        if (useStandardConfigs)
            openTelemetryBuilder.UseOtlpExporter();
        openTelemetryBuilder
            .WithMetrics(metrics =>
            {
                // The caller's metric setup runs before the explicit exporter is attached in the
                // non-standard case.
                metricsConfigureDelegate?.Invoke(metrics);
                if (useStandardConfigs is false)
                    metrics.AddOtlpExporter(otlpOptions => otlpOptions.Endpoint = new Uri(otlpEndpoint));
            })
            .WithTracing(tracing =>
            {
                tracing
                    .AddSource(pelderaMicroserviceConfig.ServiceName)
                    .AddAspNetCoreInstrumentation(options =>
                    {
                        // Requests under /health or /_monitoring/ are not traced, so probes do not
                        // flood the trace backend.
                        options.Filter = httpContext => httpContext.Request.Path.StartsWithSegments(new PathString("/health")) is false 
                                                        && httpContext.Request.Path.StartsWithSegments(new PathString("/_monitoring/")) is false;
                    })
                    .AddHttpClientInstrumentation();
                
                // Runs after the built-in sources and instrumentation, so callers can extend them
                // but not reorder them.
                tracingConfigureDelegate?.Invoke(tracing);
                
                if (useStandardConfigs is false)
                    tracing.AddOtlpExporter(otlpOptions => otlpOptions.Endpoint = new Uri(otlpEndpoint));
            });
        return builder;
    }

    /// <summary>
    /// The resource shape depends on the ECS agent. With it, the service carries its version and
    /// instance id; without it, only the fixed "SCA" namespace is set and the version is omitted.
    /// </summary>
    private static void ResourceConfiguration(ResourceBuilder resourceBuilder, PelderaMicroserviceConfiguration pelderaMicroserviceConfig, bool hasEcsAgent, string instanceId)
    {
        Dictionary<string, object> customAttributes = new();
        // Environment is exported as deployment.region only when it is non-blank; otherwise the
        // attribute set stays empty.
        if (!string.IsNullOrWhiteSpace(pelderaMicroserviceConfig.Environment))
            customAttributes.Add("deployment.region", pelderaMicroserviceConfig.Environment);

        if (hasEcsAgent)
            resourceBuilder.AddService(pelderaMicroserviceConfig.ServiceName, serviceVersion: pelderaMicroserviceConfig.Version, serviceInstanceId: instanceId)
                .AddAttributes(customAttributes);
        else
            resourceBuilder.AddService(pelderaMicroserviceConfig.ServiceName, serviceNamespace: "SCA")
                .AddAttributes(customAttributes);
    }
}
