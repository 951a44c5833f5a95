using HealthChecks.UI.Client;
using Peldera.MicroserviceCommunication.Mvc;
using Peldera.MicroserviceCommunication.Mvc.Auth;
using Peldera.MicroserviceCommunication.Mvc.Configuration;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace Peldera.MicroserviceCommunication.Registration
{
    /// <summary>
    /// Extension methods for configuring the application's HTTP request pipeline.
    /// </summary>
    public static class ApplicationBuilderExtensions
    {
        /// <summary>
        /// Adds middleware for request context, authentication, log enrichment, security headers, and others to the application pipeline.
        /// </summary>
        /// <param name="app">The application builder.</param>
        /// <param name="healthFormater">Optional delegate to customize the response writer for the health check endpoint.</param>
        /// <returns>The application builder with the middleware added.</returns>
        public static IApplicationBuilder UsePelderaMicroserviceCommunication(this IApplicationBuilder app, Func<HttpContext, HealthReport, Task>? healthFormater = null)
        {
            // Apply response compression middleware if a provider is registered 
            // This should be as early as possible in the pipeline to ensure the response is compressed
            if (app.ApplicationServices.GetService<IResponseCompressionProvider>() is not null)
            {
                app.UseResponseCompression();
            }

            // Use exception handler to ensure consistent error handling across the application
            app.UseExceptionHandler(_ => { });

            return app
                    .MapHealthCheckEndpoints(healthFormater)
                    .UseOpenApiDocumentation()
                    .UseMiddleware<RequestContextMiddleware>()
                    .UseMiddleware<AuthenticationMiddleware>()
                    .UseMiddleware<LogContextEnrichmentMiddleware>()
                    .UseMiddleware<ApmContextEnrichmentMiddleware>()
                    .UseMiddleware<SecurityHeadersMiddleware>();
        }

        private static IApplicationBuilder UseOpenApiDocumentation(this IApplicationBuilder app)
        {
            var configs = app.ApplicationServices.GetRequiredService<PelderaMicroserviceConfiguration>();

            if (!configs.EnableOpenApi)
            {
                return app;
            }

            return app.UseSwagger(c =>
            {
                c.RouteTemplate = "api-docs/{documentName}.json";
            })
            .UseSwaggerUI(c =>
            {
                c.RoutePrefix = "api-docs";
                c.SwaggerEndpoint("/api-docs/openapi.json", configs.ServiceName);
            });
        }

        /// <summary>
        /// Configures CORS with specific allowed origins.
        /// </summary>
        /// <param name="applicationBuilder">The application builder.</param>
        /// <param name="allowedOrigins">The allowed origins.</param>
        /// <param name="preflightMaxAgeSec">Preflight cache time in seconds.</param>
        public static void UseCorsWithAllowedOrigins(
            this IApplicationBuilder applicationBuilder,
            IReadOnlyCollection<string> allowedOrigins,
            int preflightMaxAgeSec = 600)
        {
            if (allowedOrigins is null || allowedOrigins.Count == 0)
            {
                throw new ApplicationException("At least one allowed origin must be specified for CORS configuration.");
            }

            applicationBuilder.UseCors(builder => builder
                .WithOrigins([.. allowedOrigins])
                .SetIsOriginAllowedToAllowWildcardSubdomains()
                .AllowAnyHeader()
                .AllowAnyMethod()
                .SetPreflightMaxAge(TimeSpan.FromSeconds(preflightMaxAgeSec)));
        }

        private static IApplicationBuilder MapHealthCheckEndpoints(
            this IApplicationBuilder app,
            Func<HttpContext, HealthReport, Task>? healthFormater = null)
        {
            var healthOptions = healthFormater is not null
                                ? new HealthCheckOptions
                                {
                                    Predicate = x => x.Tags.Contains("live"),
                                    ResponseWriter = healthFormater
                                }
                                : new HealthCheckOptions
                                {
                                    Predicate = x => x.Tags.Contains("live"),
                                };

            // Basic health endpoint
            app.UseHealthChecks("/health", healthOptions);

            // Health endpoint that runs no checks
            app.UseHealthChecks("/_monitoring/health", new HealthCheckOptions
            {
                Predicate = _ => false
            });

            // Liveness probe endpoint
            app.UseHealthChecks("/_monitoring/health/live", new HealthCheckOptions
            {
                Predicate = x => x.Tags.Contains("live")
            });

            // Readiness probe endpoint
            app.UseHealthChecks("/_monitoring/health/ready", new HealthCheckOptions
            {
                Predicate = x => x.Tags.Contains("ready")
            });

            // Health endpoint that checks only "start" tagged dependencies
            app.UseHealthChecks("/_monitoring/health/start", new HealthCheckOptions
            {
                Predicate = x => x.Tags.Contains("start")
            });

            // Detailed health with custom writer
            app.UseHealthChecks("/_monitoring/health/detailed", new HealthCheckOptions
            {
                ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse
            });
            return app;
        }
    }
}
