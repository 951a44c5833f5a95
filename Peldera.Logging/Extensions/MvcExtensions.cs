/*
 * Registers the library's logger as the only logging provider for ASP.NET web hosts and generic
 * hosts. Both overloads defer to the same step inside ConfigureServices, so configuration loading
 * and provider creation happen when services are configured, not when the extension is called.
 * Without an explicit configuration, settings come from environment variables, and the host-level
 * minimum defaults to Warning.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;

namespace Peldera.Logging.Extensions
{
    public static class MvcExtensions
    {
        public static IWebHostBuilder ConfigureExtendedLogger(this IWebHostBuilder hostBuilder,
            ICustomLoggerConfiguration configuration = null, Microsoft.Extensions.Logging.LogLevel minimumLevel = Microsoft.Extensions.Logging.LogLevel.Warning)
        {
            hostBuilder.ConfigureServices((_, collection) =>
            {
                BuildLoggerConfigAction(configuration, minimumLevel)(collection);
            });

            return hostBuilder;
        }

        public static IHostBuilder ConfigureExtendedLogger(this IHostBuilder hostBuilder,
            ICustomLoggerConfiguration configuration = null, Microsoft.Extensions.Logging.LogLevel minimumLevel = Microsoft.Extensions.Logging.LogLevel.Warning)
        {
            hostBuilder.ConfigureServices((_, collection) =>
            {
                BuildLoggerConfigAction(configuration, minimumLevel)(collection);
            });

            return hostBuilder;
        }

        private static Action<IServiceCollection> BuildLoggerConfigAction(
            ICustomLoggerConfiguration configuration = null, Microsoft.Extensions.Logging.LogLevel minimumLevel = Microsoft.Extensions.Logging.LogLevel.Warning)
        {
            configuration ??= new ConfigurationProvider().LoadFromEnvironmentVariables<ICustomLoggerConfiguration>();

            // One provider is created per call, and constructing it initializes the global
            // LogManager if nothing else has.
            var loggerProvider = new Logger.ExtendedLoggerProvider(configuration);

            return services => services.AddLogging(builder =>
            {
                ConfigureLogging(builder, minimumLevel, loggerProvider);
            });
        }

        private static void ConfigureLogging(ILoggingBuilder builder, Microsoft.Extensions.Logging.LogLevel minimumLevel, ILoggerProvider loggerProvider)
        {
            // Clearing first leaves this provider as the only receiver of host log messages.
            builder.ClearProviders();
            // Host messages below this level are dropped before reaching Serilog; with the default
            // Warning, an Information message from the framework is never written, even if
            // Serilog's level is Debug.
            builder.SetMinimumLevel(minimumLevel);
            builder.AddProvider(loggerProvider);
        }
    }
}
